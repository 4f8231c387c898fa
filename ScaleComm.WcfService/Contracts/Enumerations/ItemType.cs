/*
 * Item kinds with implicit values 0, 1 and 2 in declaration order.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum ItemType
    {
        [EnumMember]
        Weighed, [EnumMember] NonWeighed, [EnumMember] PreWeighed
    }
}
