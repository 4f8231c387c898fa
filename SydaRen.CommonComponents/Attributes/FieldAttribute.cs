using System;

namespace SydaRen.CommonComponents.Attributes
{
    /// <summary>
    /// A field attribute for delimited string operations.
    /// </summary>
    public class FieldAttribute : Attribute
    {
        /// <summary>
        /// Width in characters of the field inside a fixed-width line.
        /// </summary>
        public int Length { get; private set; }
        /// <summary>
        /// Sort key that sets the field's position; fields are laid out in ascending order.
        /// </summary>
        public int Order { get; private set; }

        public FieldAttribute(int order, int length)
        {
            this.Order = order;
            this.Length = length;
        }
    }
}
