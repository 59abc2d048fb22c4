/*
 * Identity document details from an eID reader. The country and dates are stored as strings, and
 * typed properties convert them on each access.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using JallaBex.Support;

namespace JallaBex.Device.API
{
    [DataContract]
    public class IdentificationDocumentDto
    {
        [DataMember(Name = "countryCode")]
        private string countryCode;
        
        public RegionInfo CountryCode
        {
            // A new RegionInfo is built on every read. A null or unrecognised stored code makes
            // the RegionInfo constructor throw.
            get { return new RegionInfo(countryCode); }
            // Stores the two-letter code, so RegionInfo("DE") is kept as DE.
            set { countryCode = value.TwoLetterISORegionName; }
        }

        [DataMember(Name = "nationalNumber")]
        public string NationalNumber { get; set; }

        [DataMember(Name = "validFrom")]
        private string validFrom;

        public DateTime? ValidFrom
        {
            // A missing date string maps to null; otherwise it is parsed with LocalDateUtils, as a
            // date without a zone.
            get { return (validFrom == null) ? null : (DateTime?)LocalDateUtils.Parse(validFrom); }
            set { validFrom = value.HasValue ? LocalDateUtils.Format(value.Value) : null; }
        }

        [DataMember(Name = "validUntil")]
        private string validUntil;

        public DateTime? ValidUntil
        {
            get { return (validUntil == null) ? null : (DateTime?)LocalDateUtils.Parse(validUntil); }
            set { validUntil = value.HasValue ? LocalDateUtils.Format(value.Value) : null; }
        }
    }
}
