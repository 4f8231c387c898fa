/*
 * Scale models with explicit values; Unknown is 0, the enum default, and the other three are
 * numbered 1 to 3.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum ScaleModel
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Dibal_500RANGE_Tower = 1,
        [EnumMember]
        Dibal_500RANGE_DoubleBody = 2,
        [EnumMember]
        Dibal_500RANGE_Flat = 3
    }
}
