using System;
using System.Collections.Generic;
using JallaBex.Device.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaBex.Device.IO.AccessUnit
{
    /// <summary>
    /// The converter picks the concrete nested class from the "event" field, so each nested class
    /// name must match the event name the device sends exactly.
    /// </summary>
    [JsonConverter(typeof(JsonEventConverter))]
    public abstract class Event : BaseParameterType
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Kept as an unsigned integer straight from the device; no conversion to a date happens
        /// here.
        /// </summary>
        [JsonProperty(PropertyName = "utcTime")]
        public uint Timestamp { get; set; }

        /// <summary>
        /// Exposes the base parameter dictionary under "params" so Populate fills it and the typed
        /// getters below read from it.
        /// </summary>
        [JsonProperty(PropertyName = "params")]
        public override Dictionary<string, Object> Parameters => base.Parameters;

        /// <summary>
        /// Events are only read from the device, never encoded back into bytes.
        /// </summary>
        protected override byte[] ToByteArray(Object value) => throw new NotSupportedException();

        /// <summary>
        /// Occurs when the device state has changed.
        /// </summary>
        public class DeviceState : Event
        {
            [JsonIgnore]
            public JallaBex.Device.IO.AccessUnit.DeviceState State => GetParameter<JallaBex.Device.IO.AccessUnit.DeviceState>("state");
        }

        /// <summary>
        /// Occurs when an audio test is completed.
        /// </summary>
        public class AudioLoopTest : Event
        {
            [JsonIgnore]
            public AudioTestResult Result => GetParameter<AudioTestResult>("result");
        }

        /// <summary>
        /// Occurs when motion detection input state has changed.
        /// </summary>
        public class MotionDetected : Event
        {
            [JsonIgnore]
            public InputState State => GetParameter<InputState>("state");
        }

        /// <summary>
        /// Occurs when noise detection input state has changed.
        /// </summary>
        public class NoiseDetected : Event
        {
            [JsonIgnore]
            public InputState State => GetParameter<InputState>("state");
        }

        /// <summary>
        /// Occurs when a number key is pressed.
        /// </summary>
        public class KeyPressed : Event
        {
            [JsonIgnore]
            public string KeyCode => GetParameter<string>("key");
        }

        /// <summary>
        /// Occurs when a number key is released.
        /// </summary>
        public class KeyReleased : Event
        {
            [JsonIgnore]
            public string KeyCode => GetParameter<string>("key");
        }

        /// <summary>
        /// Occurs when the verification code has been entered.
        /// </summary>
        public class CodeEntered : Event
        {
            [JsonIgnore]
            public string Code => GetParameter<string>("code");
            /// <summary>
            /// Read from the "valid" parameter, so the device decides validity and this property
            /// does not check the code.
            /// </summary>
            [JsonIgnore]
            public bool IsValid => GetParameter<bool>("valid");
        }

        /// <summary>
        /// Occurs when a card has been presented.
        /// </summary>
        public class CardEntered : Event
        {
            [JsonIgnore]
            public CardDirection Direction => GetParameter<CardDirection>("direction");
            [JsonIgnore]
            public string CardNumber => GetParameter<string>("uid");
            [JsonIgnore]
            public CardReaderType ReaderType => GetParameter<CardReaderType>("reader");
            [JsonIgnore]
            public bool IsValid => GetParameter<bool>("valid");
        }

        /// <summary>
        /// Occurs when the input state has changed.
        /// </summary>
        public class InputChanged : Event
        {
            [JsonIgnore]
            public string Port => GetParameter<string>("port");
            [JsonIgnore]
            public bool IsActive => GetParameter<bool>("state");
        }

        /// <summary>
        /// Occurs when the output state has changed.
        /// </summary>
        public class OutputChanged : Event
        {
            [JsonIgnore]
            public string Port => GetParameter<string>("port");
            [JsonIgnore]
            public bool IsActive => GetParameter<bool>("state");
        }

        /// <summary>
        /// Occurs when the switch state has changed.
        /// </summary>
        public class SwitchStateChanged : Event
        {
            /// <summary>
            /// Unlike Port on the input and output events, the switch is read as a number.
            /// </summary>
            [JsonIgnore]
            public uint Switch => GetParameter<uint>("switch");
            [JsonIgnore]
            public bool IsActive => GetParameter<bool>("state");
        }

        /// <summary>
        /// Occurs when a call state has changed.
        /// </summary>
        public class CallStateChanged : Event
        {
            [JsonIgnore]
            public string Address => GetParameter<string>("peer");
            [JsonIgnore]
            public CallDirection Direction => GetParameter<CallDirection>("direction");
            [JsonIgnore]
            public uint SessionId => GetParameter<uint>("session");
            [JsonIgnore]
            public CallState State => GetParameter<CallState>("state");
            [JsonIgnore]
            public HangupReason HangupReason => GetParameter<HangupReason>("reason");
        }

        /// <summary>
        /// Occurs when the device's registration state has changed.
        /// </summary>
        public class RegistrationStateChanged : Event
        {
            [JsonIgnore]
            public uint AccountId => GetParameter<uint>("sipAccount");
            [JsonIgnore]
            public RegistrationState State => GetParameter<RegistrationState>("state");
        }

        /// <summary>
        /// Occurs when the tamper switch is activated.
        /// </summary>
        public class TamperSwitchActivated : Event
        {
            [JsonIgnore]
            public InputState State => GetParameter<InputState>("state");
        }

        /// <summary>
        /// Occurs when the door is opended without having been authenticated.
        /// </summary>
        public class UnauthorizedDoorOpen : Event
        {
            [JsonIgnore]
            public InputState State => GetParameter<InputState>("state");
        }

        /// <summary>
        /// Occurs when the door is opened for too long.
        /// </summary>
        public class DoorOpenTooLong : Event
        {
            [JsonIgnore]
            public InputState State => GetParameter<InputState>("state");
        }

        /// <summary>
        /// Occurs when the authentication is blocked due too many failed attempts.
        /// </summary>
        public class LoginBlocked : Event
        {
            [JsonIgnore]
            public string Address => GetParameter<string>("address");
        }

        /// <summary>
        /// Occurs when user is authenticated.
        /// </summary>
        public class UserAuthenticated : Event
        {
            /// <summary>
            /// Read as ushort, so a device value above 65535 cannot be held here.
            /// </summary>
            [JsonIgnore]
            public ushort Index => GetParameter<ushort>("index");
            [JsonIgnore]
            public string Name => GetParameter<string>("name");
            [JsonIgnore]
            public string UUID => GetParameter<string>("uuid");
        }
    }

    /// <summary>
    /// Read-only converter: it resolves the subtype on the way in, and writing throws.
    /// </summary>
    public class JsonEventConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Event).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);

            // An empty object such as {} yields null rather than an event, so lists of events may
            // contain null entries.
            if (!jObject.HasValues)
            {
                return null;
            }

            string eventName = (string)jObject["event"];
            // GetNestedType matches public nested types of Event by exact name only; a missing or
            // unknown "event" value ends in the throw below.
            Type type = typeof(Event).GetNestedType(eventName);

            if (type == null)
            {
                throw new TypeLoadException($"Could not find event type '{eventName}'");
            }

            // The contract is resolved for the concrete subtype, so its default constructor runs
            // instead of this converter's abstract target type.
            var contract = serializer.ContractResolver.ResolveContract(type);

            if (existingValue == null)
            {
                existingValue = contract.DefaultCreator();
            }

            // Populating from the loaded JObject fills the instance without passing it back
            // through this converter, which would otherwise recurse.
            serializer.Populate(jObject.CreateReader(), existingValue);
            return existingValue;
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
