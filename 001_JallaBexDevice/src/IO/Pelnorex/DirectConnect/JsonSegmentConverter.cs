using System;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JallaBex.Support;

namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    /// <summary>
    /// Picks the locker info class from the segment's "CardType" (Legic, ISO or Mifare); can only
    /// read. Byte data is read by the serializer's converters.
    /// </summary>
    public class JsonSegmentConverter : JsonConverter
    {
        private readonly ILog logger = LogManager.GetLogger(typeof(JsonSegmentConverter));
        public override bool CanConvert(Type objectType) { return typeof(BaseSegment).IsAssignableFrom(objectType); }
        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var segment = JToken.Load(reader) as JObject;
            // Empty objects give null.
            if (segment == null || !segment.HasValues)
                return null;

            string type = (string)segment["CardType"];

            BaseSegment segmentObj;
            switch (type != null && EnumUtils.TryParse(type, out LORRIVEXCardType cardType) ? cardType : (LORRIVEXCardType?)null)
            {
                case LORRIVEXCardType.Legic: segmentObj = new LegicLockerInfo(); break;
                case LORRIVEXCardType.ISO: segmentObj = new ISOLockerInfo(); break;
                case LORRIVEXCardType.Mifare: segmentObj = new MifareLockerInfo(); break;
                // Unknown types are logged and give null instead of throwing.
                default:
                    logger.Error($"Could not find segment type '{type}'");
                    return null;
            }

            serializer.Populate(segment.CreateReader(), segmentObj);
            return segmentObj;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
    }
}
