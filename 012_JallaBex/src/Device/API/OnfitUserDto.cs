/*
 * A user entry in the sync payload: name, card number, customer number, email and benefit id.
 */
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public class OnfitUserDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "cardNumber")]
        public string CardNumber { get; set; }

        [DataMember(Name = "customerNumber")]
        public string CustomerNumber { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "benefitId")]
        public long BenefitId { get; set; }
    }
}
