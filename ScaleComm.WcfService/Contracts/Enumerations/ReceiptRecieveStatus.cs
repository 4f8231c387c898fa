/*
 * Receipt receive status codes whose explicit values don't follow declaration order, so never rely
 * on position.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Enumerations
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Enumerations")]
    public enum ReceiptRecieveStatus
    {
        [EnumMember]
        InvalidBarCode = 3,
        [EnumMember]
        NoReceipts = 2,
        [EnumMember]
        Failure = 0,
        [EnumMember]
        Success = 1
    }
}
