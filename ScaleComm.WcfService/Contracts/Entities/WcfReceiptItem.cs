/*
 * Receipt line data contract: item name, code, unit price, quantity and line total, each marked
 * Required. For the double and int members, Required always passes because a value type is never
 * null, so only a null Name can fail it.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Entities
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class WcfReceiptItem
    {
        [Required]        
        [DataMember]
        public string Name { get; set; }
        [Required]        
        [DataMember]
        public double UnitPrice { get; set; }
        [Required]        
        [DataMember]
        public double Quantity { get; set; }
        [Required]        
        [DataMember]
        public int Code { get; set; }
        [Required]
        [DataMember]
        public double TotalPrice { get; set; }
    }
}
