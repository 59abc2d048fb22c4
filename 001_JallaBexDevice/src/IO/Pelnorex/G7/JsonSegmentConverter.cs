/*
 * Reads G7 segments polymorphically. It loads the JSON object, picks a concrete segment class from
 * its SegmentType string, and then lets the serializer populate that instance. CanWrite is false,
 * so writing segments follows the default serializer path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using log4net;

namespace JallaBex.Device.IO.Pelnorex.G7 {
    public class JsonSegmentConverter : JsonConverter {
        private readonly ILog logger = LogManager.GetLogger(typeof(JsonSegmentConverter));
        public override bool CanConvert(Type objectType) { return typeof(BaseSegment).IsAssignableFrom(objectType); }
        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            JObject segment = JObject.Load(reader);
            // An empty object yields null rather than a segment.
            if (!segment.HasValues) {
                    return null; }
            string segmentType = (string)segment["SegmentType"];

            BaseSegment segmentObj;
            switch (segmentType) {
                    case "LOCKER": segmentObj = new LockerSegment(); break;
                    case "BARCODE_DATA": segmentObj = new BarcodeSegment(); break;
                    case "PIN_DATA": segmentObj = new PinSegment(); break;
                    // An unknown or missing SegmentType is logged and yields null, so null
                    // segments can reach the result.
                    default: {
                            logger.Error($"Could not find segment type '{segmentType}'");
                            return null;}
            }
            serializer.Populate(segment.CreateReader(), segmentObj);
            return segmentObj;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {throw new NotSupportedException();}
    }
}
