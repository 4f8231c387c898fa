/*
 * Result codes for configuration changes; Failure is 0, so an unset value reads as Failure, and
 * each member needs EnumMember to serialize.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum ConfigurationChangeResult
    {
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failure = 0,
        [EnumMember]
        ParametersSavedServiceRestartFailed = 2,
        [EnumMember]
        UnAuthorized = 3,
        [EnumMember]
        ServiceHasActiveClients = 4
    }
}
