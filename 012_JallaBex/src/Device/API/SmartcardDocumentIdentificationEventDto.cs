/*
 * Person details and identity document read from a smartcard. DateOfBirth is stored as a local
 * date string. The event is posted to the eID identification endpoint.
 */
using System;
using System.Runtime.Serialization;
using JallaBex.API;
using JallaBex.Support;

namespace JallaBex.Device.API
{
    /// <summary>
    /// Carries the read person details and the identification datas from a smartcard.
    /// </summary>
    [DataContract]
    public class SmartcardDocumentIdentificationEventDto : DeviceCommandEventDto
    {
        [DataMember(Name = "firstName")]
        public string FirstName { get; set; }

        [DataMember(Name = "lastName")]
        public string LastName { get; set; }

        [DataMember(Name = "dateOfBirth")]
        private string dateOfBirth;

        public DateTime? DateOfBirth
        {
            // A null string reads as null, and any other value is parsed with LocalDateUtils, so
            // no time zone is involved.
            get { return (dateOfBirth == null) ? null : (DateTime?)LocalDateUtils.Parse(dateOfBirth); }
            set { dateOfBirth = value.HasValue ? LocalDateUtils.Format(value.Value) : null; }
        }

        [DataMember(Name = "gender")]
        public Gender? Gender { get; set; }

        [DataMember(Name = "street")]
        public string Street { get; set; }

        [DataMember(Name = "zip")]
        public string Zip { get; set; }

        [DataMember(Name = "city")]
        public string City { get; set; }
       

        [DataMember(Name = "document")]
        public IdentificationDocumentDto Document { get; set; } = new IdentificationDocumentDto();

        public override string Url
        {
            get
            {
                // Sent with the POST method inherited from the event base.
                return "/rest-api/device/smartcard/eid/identification";
            }
        }
    }
}
