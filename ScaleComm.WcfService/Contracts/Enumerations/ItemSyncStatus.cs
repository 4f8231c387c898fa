/*
 * Item sync status codes with explicit values, so members can be reordered without shifting
 * numbers; Failure is 0, the enum default.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum ItemSyncStatus
    {
        [EnumMember]
        Failure = 0,
        [EnumMember]
        Success = 1,
        [EnumMember]
        PartialSuccess = 2,
        [EnumMember]
        InvalidScaleCode = 3,
        [EnumMember]
        InvalidBoothCode = 4,
        [EnumMember]
        NoScalesDefined = 5
    }
}
