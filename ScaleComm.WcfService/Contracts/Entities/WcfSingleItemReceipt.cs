/*
 * Flattened sales record that joins receipt-level data (date, time, receipt number, scale, total,
 * discount) with one item's name, code, unit price, quantity and line total. The date-range REST
 * query returns arrays of these.
 */
namespace ScaleComm.WcfService.Contracts.Entities
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class WcfSingleItemReceipt
    {
        /// <summary>
        /// DataContractSerializer does not run this constructor when it deserializes.
        /// </summary>
        public WcfSingleItemReceipt()
        {
        }

        [DataMember]
        public string SalesDate { get; set; }

        [DataMember]
        public string SalesTime { get; set; }

        [DataMember]
        public int ReceiptNumber { get; set; }

        [DataMember]
        public int ScaleCode { get; set; }

        [DataMember]
        public double TotalAmount { get; set; }

        [DataMember]
        public double DicountPercent { get; set; }

        [DataMember]
        public double DicountAmount { get; set; }

        [DataMember]
        public string ItemName { get; set; }

        [DataMember, Required]
        public double UnitPrice { get; set; }

        [DataMember, Required]
        public double Quantity { get; set; }

        [DataMember]
        public int ItemCode { get; set; }

        [DataMember]
        public double TotalPrice { get; set; }

        /// <summary>
        /// SalesDateTime has no DataMember, so it is not serialized. Clients see only the SalesDate
        /// and SalesTime strings.
        /// </summary>
        public DateTime SalesDateTime { get; set; }
    }
}
