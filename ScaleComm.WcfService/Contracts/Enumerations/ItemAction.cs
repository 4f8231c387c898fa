/*
 * Item actions with implicit values 0, 1 and 2, so reordering changes them.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum ItemAction
    {
        [EnumMember]
        Add, [EnumMember] Modify, [EnumMember] Remove
    }
}
