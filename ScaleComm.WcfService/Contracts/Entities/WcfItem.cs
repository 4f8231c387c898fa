/*
 * Item data contract sent to scales: codes, direct key, prices, names, type, dates, tare and label
 * settings, with DataAnnotations attributes giving ranges and lengths. Section, LabelFormat,
 * EAN13Format, VATType, ProductClass, ProductDirectNumber, AlterPrice and TextG carry no
 * DataMember, so they never cross the wire. The annotations are checked only where a validator
 * runs over the object; assigning a value does not enforce them.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using ScaleComm.WcfService.Contracts.Enumerations;
using System.ComponentModel.DataAnnotations;


namespace ScaleComm.WcfService.Contracts.Entities
{
    /// <summary>
    /// DefaultValue attributes are metadata only. An unset Action or Type holds its enum's zero
    /// member, whatever member the attribute names.
    /// </summary>
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class WcfItem
    {
        ///Action Property Adds, Edits, Deletes an Item Respectively
        [DefaultValue(ItemAction.Modify)]
        [DataMember]
        public ItemAction Action { get; set; }
        ///Item Code in ERP
        [Required]
        [Range(1, 999999)]
        [DataMember]
        public int Code { get; set; }
        ///Item Direct Key
        [Range(1, 170)]
        [DataMember]
        public int DirectKey { get; set; }

        ///Item Current Price
        [Required]
        [Range(0, 999999)]
        [DataMember]
        public double Price { get; set; }

        ///Item Label
        [Required]
        [StringLength(20)]
        [DataMember]
        public string ItemName { get; set; }


        /// <summary>
        /// Optional second label line. It has the same 20-character limit as ItemName but is not
        /// Required.
        /// </summary>
        [StringLength(20)]
        [DataMember]
        public string ItemName2 { get; set; }

        ///Item Type: Weighed or Labeled
        [DefaultValue(ItemType.Weighed)]
        [DataMember]
        public ItemType Type { get; set; }
        [Range(0, 10)]
        public int Section { get; set; }

        [Range(0, 25)]
        public int LabelFormat { get; set; }
        [Range(0, 10)]
        public int EAN13Format { get; set; }

        [Range(0, 100)]
        public int VATType { get; set; }
        /// <summary>
        /// OfferPrice uses the same 0 to 999999 range as Price.
        /// </summary>
        [Range(0, 999999)]
        [DataMember]
        public double OfferPrice { get; set; }
        [StringLength(10)]
        [DataMember]
        public DateTime ExpiryDate { get; set; }
        [StringLength(10)]
        [DataMember]
        public DateTime ExtraDate { get; set; }
        [Range(0, 9)]
        [DataMember]
        public double Tare { get; set; }
        [DataMember]
        public string EANScanner { get; set; }

        public int ProductClass { get; set; }
        public int ProductDirectNumber { get; set; }
        [Range(0, 1)]
        public int AlterPrice { get; set; }
        public string TextG { get; set; }
    }
}
