/*
 * Connection settings for the device manager, serialized under a fixed contract namespace. Tenant
 * is derived from Domain rather than stored.
 */
using System;
using System.Runtime.Serialization;
using JallaBex.Device.API;

namespace JallaBex.Device.Manager
{
    [DataContract(Namespace = "http://schemas.devicemanager.com/commons")]
    public class Settings
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string AccessToken { get; set; }

        [DataMember]
        public string TokenType { get; set; }

        [DataMember]
        public string Culture { get; set; }

        [DataMember]
        public QrcodeFormat QrcodeFormat { get; set; }

        [IgnoreDataMember]
        public string Tenant
        {

            get
            {
                // A null domain gives an empty tenant. Otherwise Domain must be an absolute URI
                // whose host contains a dot, or Uri or Substring throws. A host a.b.c yields a.
                if (Domain == null)
                {
                    return String.Empty;
                }
                string host = new Uri(Domain).Host;
                return host.Substring(0, host.IndexOf('.'));
            }
        }

        /// <summary>
        /// Instances created in code start with Id -1. DataContractSerializer does not run
        /// constructors when deserializing.
        /// </summary>
        public Settings()
        {
            Id = -1L;
        }
    }
}
