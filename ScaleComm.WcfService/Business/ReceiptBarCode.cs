using SydaRen.CommonComponents.Attributes;
namespace ScaleComm.WcfService.Business
{
    /// <summary>
    /// Fields of a receipt barcode in the order given by the first Field argument; the second
    /// argument is the width each field takes.
    /// </summary>
    public class ReceiptBarCode
    {
        /// <summary>
        /// Total Price Pre set int string
        /// </summary>
        [Field(1, 2)]
        public int Prefix { get; set; }

        /// <summary>
        /// Items Count
        /// </summary>
        [Field(2, 2)]
        public int ItemCount { get; set; }

        /// <summary>
        /// Total Balance
        /// </summary>
        [Field(3, 7)]
        public double TotalPrice { get; set; }

        /// <summary>
        /// Receipt on Hundred
        /// </summary>
        [Field(4, 4)]
        public int ReceiptNumber { get; set; }

        /// <summary>
        /// Scale Code
        /// </summary>
        [Field(5, 3)]
        public int ScaleCode { get; set; }

        /// <summary>
        /// Is this a Valid Receipt
        /// </summary>
        public bool IsValid
        {
            // Accepts only prefix 25 with positive item count, total, receipt number and scale
            // code; a zero in any numeric field makes the barcode invalid.
            get { return (this.Prefix == 25 && this.ItemCount > 0 && this.TotalPrice > 0d 
                            && this.ReceiptNumber > 0 && this.ScaleCode > 0); }
        }
    }
}
