/*
 * Base for command results reported by a device and tied to CommandId. Errors accumulate through
 * AddError, which clears the serialized success flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public abstract class DeviceCommandEventDto : DeviceEventDto
    {
        [DataMember(Name = "success")]
        private bool successfull = true;

        [DataMember(Name = "errors")]
        private readonly Dictionary<string, object[]> errors = new Dictionary<string, object[]>();

        [DataMember(Name = "commandId")]
        public long CommandId { get; set; }

        /// <summary>
        /// Only the first arguments given for an error code are kept, but every call, duplicate or
        /// not, marks the command as failed.
        /// </summary>
        public void AddError(string code, params object[] args)
        {
            if (!errors.ContainsKey(code))
            {
                errors.Add(code, args);
            }
            successfull = false;
        }

        public bool HasErrors
        {
            get
            {
                return errors.Count > 0;
            }
        }
    }
}
