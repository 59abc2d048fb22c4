/*
 * Full device record as exchanged with the server: the inherited configuration plus connection
 * status, emergency mode, locale, vending timeouts and the assigned benefits, products, display
 * texts, entrance actions and entrance times. Several values travel as raw strings or milliseconds
 * in private fields. Typed properties convert them on every get or set, so only the DataMember
 * names fix the wire format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

using JallaBex.Support;

namespace JallaBex.Device.API
{
    [DataContract]
    public class DeviceDto : DeviceConfigDto
    {
        /// <summary>
        /// Holds the DeviceTask name as text, and Task maps it both ways.
        /// </summary>
        [DataMember(Name = "task")]
        private String task;

        /// <summary>
        /// Raw timestamp text that is read-only through LastModified, which parses it with
        /// ZonedDateTimeUtils on each access.
        /// </summary>
        [DataMember(Name = "modifiedDate")]
        private String lastModified;

        [DataMember(Name = "connectionStatus")]
        public ConnectionStatus Status { get; set; }

        [DataMember(Name = "emergencyMode")]
        public EmergencyMode EmergencyMode { get; set; }

        /// <summary>
        /// Lowercase two-letter language code. The region travels under the contract name country
        /// as an uppercase two-letter code.
        /// </summary>
        [DataMember(Name = "language")]
        private String language;

        [DataMember(Name = "country")]
        private String region;

        /// <summary>
        /// Both timeouts travel as nullable whole milliseconds.
        /// </summary>
        [DataMember(Name = "vendingIdleTimeoutMillis")]
        private long? vendingIdleTimeout;

        [DataMember(Name = "vendingProductDrawTimeoutMillis")]
        private long? vendingProductDrawTimeout;

        [DataMember(Name = "benefitAssignments")]
        public List<DeviceBenefitAssignmentDto> BenefitAssignments { get; set; }

        [DataMember(Name = "productVariantAssignments")]
        public List<DeviceProductAssignmentDto> ProductAssignments { get; set; }

        [DataMember(Name = "displayTexts")]
        public List<DeviceDisplayTextDto> DisplayTexts { get; set; }

        [DataMember(Name = "entranceActions")]
        public List<DeviceEntranceActionDto> EntranceActions { get; set; }

        [DataMember(Name = "listEntranceRulesTime")]
        public List<DeviceEntranceTimeDto> EntranceTimes { get; set; }

        [DataMember(Name = "saleConfirmationType")]
        public SaleConfirmationType? SaleConfirmationType { get; set; }

        [DataMember(Name = "salePurchasingType")]
        public SalePurchasingType? SalePurchasingType { get; set; }

        [DataMember(Name = "allowRevalue")]
        public bool? IsRevalueAllowed { get; set; }

        [DataMember(Name = "treatAllErrorsAsEmergency")]
        public bool UseEmergencyModeForAllErrors { get; set; }

        [DataMember(Name = "allowListTimes")]
        public bool UseEntranceTimes { get; set; }

        [DataMember(Name = "relatedAccessDevice")]
        public DeviceConfigDto RelatedReaderDevice { get; set; }

        public DateTime LastModified
        {
            get
            {
                return ZonedDateTimeUtils.Parse(this.lastModified);
            }
        }

        public CultureInfo Language
        {
            get
            {
                // Reading expects a code to have been set or deserialized first. A stored "de"
                // yields the neutral German culture.
                return new CultureInfo(language.ToLower());
            }
            set
            {
                // Only the language part survives, so setting de-CH stores "de".
                this.language = value.TwoLetterISOLanguageName.ToLower();
            }
        }

        public RegionInfo Region
        {
            get
            {
                // Uppercasing lets a deserialized "ch" still yield the region CH.
                return new RegionInfo(region.ToUpper());
            }
            set
            {
                this.region = value.TwoLetterISORegionName.ToUpper();
            }
        }

        public DeviceTask Task
        {
            get
            {
                DeviceTask deviceTask;
                // Any name that EnumUtils.TryParse rejects maps to DeviceTask.Unknown instead of
                // throwing.
                if (!EnumUtils.TryParse(task, out deviceTask))
                {
                    return DeviceTask.Unknown;
                }
                return deviceTask;
            }
            set
            {
                task = EnumUtils.GetName<DeviceTask>(value);
            }
        }

        public TimeSpan? VendingIdleTimeout
        {
            get
            {
                // A stored 1500 milliseconds reads as 1.5 seconds.
                return vendingIdleTimeout
                    .Map(value => TimeSpan.FromMilliseconds(value))
                    .OrElseNull();
            }
            set
            {
                // The cast to long truncates, so 1.9 ms is stored as 1.
                vendingIdleTimeout = value
                    .Map(timespan => (long)timespan.TotalMilliseconds)
                    .OrElseNull();
            }
        }

        public TimeSpan? VendingProductDrawTimeout
        {
            get
            {
                return vendingProductDrawTimeout
                    .Map(value => TimeSpan.FromMilliseconds(value))
                    .OrElseNull();
            }
            set
            {
                vendingProductDrawTimeout = value
                    .Map(timespan => (long)timespan.TotalMilliseconds)
                    .OrElseNull();
            }
        }
    }
}
