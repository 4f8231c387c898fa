using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using ScaleComm.WcfService.Contracts.Enumerations;

namespace ScaleComm.WcfService.Contracts.Entities
{
    /// <summary>
    /// MasterAddress, Section, Group and LogsPath carry no DataMember, so they are never
    /// serialized; the length and range attributes on them only apply where validation runs
    /// locally.
    /// </summary>
    [DataContract(Namespace="ScaleComm.WcfService.Contracts.Entities")]
    public class WcfScale
    {
        /// <summary>
        /// Backing store for Booth, kept private so the booth and BoothCode change together through
        /// the setter.
        /// </summary>
        private WcfBooth booth { get; set; }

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
            // Code doubles as a port offset: TxPort is derived from it.
            get{return code;}
            set
            {
                code = value;
                // Zero is treated as unset and leaves TxPort as it was. Otherwise TxPort becomes
                // the configured ScaleRxPortDefault plus the code, e.g. a default of 4000 and code
                // 12 give 4012. Setting TxPort after Code overrides this; setting Code later
                // overwrites it again.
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
        /// Scale Model
        /// </summary>
        [DefaultValue(ScaleModel.Dibal_500RANGE_Tower)]
        [DataMember]
        public ScaleModel Model { get; set; }

        /// <summary>
        /// Scale Brand
        /// </summary>
        [DefaultValue(ScaleBrand.Dibal)]
        [DataMember]
        public ScaleBrand Brand { get; set; }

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
        /// Mirrors Booth.Code whenever a non-null booth is assigned; setting Booth to null leaves
        /// the last code in place.
        /// </summary>
        [DataMember]
        public int BoothCode { get; set; }

        [DataMember]
        public WcfBooth Booth {
            get { return booth; }
            set
            {
                // BoothCode is only refreshed on assignment, so a later change to booth.Code is
                // not carried over.
                booth = value;
                if (booth != null)
                    this.BoothCode = booth.Code;
            } 
        }
    }
}
