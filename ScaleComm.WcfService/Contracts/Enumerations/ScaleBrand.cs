/*
 * Scale brands; Unknown is 0, so an unset brand reads as Unknown.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum ScaleBrand
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember] 
        Dibal = 1
    }
}
