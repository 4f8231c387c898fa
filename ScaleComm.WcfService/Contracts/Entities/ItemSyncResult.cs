/*
 * Carries the outcome of an item sync across the WCF contract as a status plus optional message
 * text.
 */
using System.Runtime.Serialization;
using ScaleComm.WcfService.Contracts.Enumerations;

namespace ScaleComm.WcfService.Contracts.Entities
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class ItemSyncResult
    {
        [DataMember]
        public ItemSyncStatus Status { get; set; }

        /// <summary>
        /// Nothing here initializes this array, so it stays null until a caller sets it.
        /// </summary>
        [DataMember]
        public string[] Messages { get; set; }
    }
}
