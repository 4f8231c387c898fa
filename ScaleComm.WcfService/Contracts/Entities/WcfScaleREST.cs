using System.Runtime.Serialization;
namespace ScaleComm.WcfService.Contracts.Entities
{
    /// <summary>
    /// Same contract as WcfScale without the booth object, model or brand, keeping just BoothCode.
    /// </summary>
    [DataContract(Namespace = "ScaleComm.WcfService.Contracts.Entities")]
    public class WcfScaleREST
    {
        private int code { get; set; }

        /// <summary>
        /// Scale available on a Master.
        /// Assumed there is a Master Connect to various Po's 
        /// available for Communicate it
        /// </summary>
        public int MasterAddress { get; set; }

        /// <summary>
        /// Scale IPv4 Address
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [DataMember]
        public string IpAddress { get; set; }
        
        /// <summary>
        /// Scale Model code. Also identifies the scale API Name
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [DataMember]
        public int Code 
        { 
            get{return code;}
            set
            {
                code = value;
                // Zero leaves TxPort untouched; any other code sets TxPort to the configured
                // ScaleRxPortDefault plus the code, e.g. 4000 and 7 give 4007.
                if (code != 0)
                    this.TxPort = global::ScaleComm.DataContext.ScaleCommDataContext.DefaultConfiguration.ScaleRxPortDefault + code;
            }
        }

        /// <summary>
        /// Scale Server Transmit Port
        /// </summary>
        [DataMember]
        public int TxPort { get; set; }

        /// <summary>
        /// Scale Client Listening Port
        /// </summary>
        [DataMember]
        public int RxPort { get; set; }

        /// <summary>
        /// Scale Alias
        /// </summary>
        [DataMember]
        public string Display { get; set; }

        /// <summary>
        /// Sesion (Producción, Carnes, etc.)
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(20)]
        public string Section { get; set; }

        /// <summary>
        /// Id de grupo
        /// </summary>
        [System.ComponentModel.DataAnnotations.Range(0, 99)]
        public int Group { get; set; }

        /// <summary>
        /// LogsPath
        /// </summary>
        public string LogsPath { get; set; }

        /// <summary>
        /// Set directly here, since no booth object exists to copy it from.
        /// </summary>
        [DataMember]
        public int BoothCode { get; set; }
    }
}
