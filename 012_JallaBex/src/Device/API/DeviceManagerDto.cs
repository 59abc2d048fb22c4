/*
 * Identity and settings of a device manager: id, label, password, name and QR code format.
 */
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceManagerDto
    {
        [DataMember(Name = "databaseId")]
        public long Id { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        /// <summary>
        /// The password is a plain serialized string under the key password.
        /// </summary>
        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Carried under the JSON key studioQrCodeFormat.
        /// </summary>
        [DataMember(Name = "studioQrCodeFormat")]
        public QrcodeFormat QrcodeFormat { get; set; }
    }
}
