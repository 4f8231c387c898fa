/*
 * Configuration data contract for the server address, send-timer settings, retry limit, and the
 * scale and service ports. Every property except Title is serialized.
 */
using System.Runtime.Serialization;

namespace ScaleComm.WcfService.Contracts.Entities
{
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class WcfConfiguration
    {
        /// <summary>
        /// Title has no DataMember attribute, so it stays out of the serialized contract, and a
        /// deserialized instance holds null here.
        /// </summary>
        public string Title { get; set; }
        [DataMember]
        public string ServerIpAddress { get; set; }
        [DataMember]
        public bool SendTimerEnabled { get; set; }
        [DataMember]
        public int SendTimerIntervalSeconds { get; set; }
        [DataMember]
        public int SendMaxRetryCount { get; set; }
        [DataMember]
        public int ScaleRxPort { get; set; }
        [DataMember]
        public int ScaleTxPort { get; set; }
        [DataMember]
        public int WCFServicePort { get; set; }
        [DataMember]
        public int RESTServicePort { get; set; }
    }
}
