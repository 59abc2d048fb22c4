/*
 * Holds the state shared by parsed card segments: certificate flags, a checksum-failure flag, a
 * validity flag and a copy of the raw bytes. Every setter goes through SetValue, which writes the
 * field and sets IsDirty only when the value changes. Serialization is opt-in and the attributes
 * sit on the backing fields, so JSON reads and writes those fields directly and leaves IsDirty
 * out. A deserialized segment therefore starts with IsDirty false.
 */
using Newtonsoft.Json;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class BaseSegment
    {
        [JsonProperty(PropertyName = "SegmentCertificateEnabled")]
        private bool segmentCertificateEnabled;

        [JsonProperty(PropertyName = "SegmentCertificateIsValid")]
        private bool segmentCertificateIsValid;

        [JsonProperty(PropertyName = "CRCInvalid")]
        private bool hasInvalidCRC;

        [JsonProperty(PropertyName = "RawData")]
        private byte[] rawData;

        [JsonProperty(PropertyName = "IsValid")]
        private bool isValid;

        public bool SegmentCertificateEnabled
        {
            get { return segmentCertificateEnabled; }
            set { this.SetValue(ref segmentCertificateEnabled, value); }
        }

        public bool SegmentCertificateIsValid
        {
            get { return segmentCertificateIsValid; }
            set { this.SetValue(ref segmentCertificateIsValid, value); }
        }

        public bool HasInvalidCRC
        {
            get { return hasInvalidCRC; }
            set { this.SetValue(ref hasInvalidCRC, value); }
        }

        public byte[] RawData
        {
            get { return rawData; }
            set { this.SetValue(ref rawData, value); }
        }

        public bool IsValid
        {
            get { return isValid; }
            set { this.SetValue(ref isValid, value); }
        }

        public bool IsDirty { get; private set; }

        /// <summary>
        /// Compares with object.Equals, so arrays compare by reference. Assigning a new RawData
        /// array with identical bytes still marks the segment dirty.
        /// </summary>
        protected void SetValue<T>(ref T property, T newValue)
        {
            if (!Equals(property, newValue))
            {
                property = newValue;
                IsDirty = true;
            }
        }
    }
}
