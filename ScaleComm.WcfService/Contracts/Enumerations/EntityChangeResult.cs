/*
 * Result codes for booth and scale add, edit and delete calls, with explicit values; Failure is 0,
 * the enum default.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum EntityChangeResult
    {
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failure = 0,
        [EnumMember]
        Duplicate = 2,
        [EnumMember]
        UnAuthorized = 3,
        [EnumMember]
        HasReferences = 4,
        [EnumMember]
        NotFound = 5
    }
}
