using System;
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Entities
{
    /// <summary>
    /// Only members marked DataMember go over the wire; SalesDateTime and IsRead stay local to the
    /// service side and arrive as defaults on the client.
    /// </summary>
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class WcfSalesReceipt
    {
        /// <summary>
        /// Starts Items as an empty list so a receipt built in code can take items at once, with no
        /// null check.
        /// </summary>
        public WcfSalesReceipt()
        {
            // WCF deserialization does not run this constructor, so a received receipt can still
            // carry a null Items when the sender omits it.
            this.Items = new System.Collections.Generic.List<WcfReceiptItem>();
        }

        /// <summary>
        /// Sales´s Item Collection
        /// </summary>
        [DataMember]
        public System.Collections.Generic.List<WcfReceiptItem> Items { get; set; }

        /// <summary>
        /// Sales Date
        /// </summary>
        [DataMember]
        public string SalesDate { get; set; }

        /// <summary>
        /// Venta Time
        /// </summary>
        [DataMember]
        public string SalesTime { get; set; }

        /// <summary>
        /// Sales Date
        /// </summary>
        public DateTime SalesDateTime { get; set; }

        /// <summary>
        /// Receipt Number
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [DataMember]
        public int ReceiptNumber { get; set; }

        /// <summary>
        /// Receipt Scale
        /// </summary>
        [DataMember]
        public WcfScale Scale { get; set; }

        /// <summary>
        /// Scale Code
        /// </summary>
        [DataMember]
        public int ScaleCode { get; set; }

        /// <summary>
        /// Ticket Total to be Paid for the Client
        /// </summary>
        [DataMember]
        public double TotalAmount { get; set; }

        /// <summary>
        /// Discount Total Percentage
        /// </summary>
        [DataMember]
        public double DicountPercent { get; set; }

        /// <summary>
        /// Discount Total Amount
        /// </summary>
        [DataMember]
        public double DicountAmount { get; set; }

        /// <summary>
        /// Return True is this Receipt has been read from a Receipt bar Code
        /// </summary>
        public bool IsRead { get; set; }
    }
}
