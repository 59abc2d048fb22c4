/*
 * Base for reports on device manager commands, posted to the subclass's Url. It starts out
 * successful with no errors. AddError records an error by code and marks the report failed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.API
{
    [DataContract]
    public abstract class DeviceManagerCommandEventDto
    {
        /// <summary>
        /// Starts as true and is set to false only by AddError.
        /// </summary>
        [DataMember(Name = "success")]
        private bool successfull = true;
        [DataMember(Name = "errors")]
        private readonly Dictionary<string, object[]> errors = new Dictionary<string, object[]>();
        [DataMember(Name = "commandId")]
        public long CommandId { get; set; }
        [DataMember(Name = "deviceManagerId")]
        public long DeviceManagerId { get; set; }

        /// <summary>
        /// A repeated code keeps the args from its first call and ignores later ones. The report is
        /// still marked failed on every call.
        /// </summary>
        public void AddError(string code, params object[] args)
        {
            if (!errors.ContainsKey(code))
            {
                errors.Add(code, args);
            }

            successfull = false;
        }

        /// <summary>
        /// True exactly when AddError has been called at least once, because only AddError fills
        /// errors and clears the success flag.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return errors.Count > 0;
            }
        }

        public abstract string Url
        {
            get;
        }
    }
}
