/*
 * Booth data contract that pairs an integer code with a display name; the booth REST operations
 * send and receive it.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Entities
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class WcfBooth
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int Code { get; set; }
    }
}
