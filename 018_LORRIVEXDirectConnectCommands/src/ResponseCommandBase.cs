using System.Linq;
using LORRIVEX.Framework;
using Newtonsoft.Json;

namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Response command base
    /// </summary>
    public class ResponseCommandBase : InterfaceCommandBase
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public ResponseCommandBase()
        {
            // Every response starts as not passed, so a handler that never sets Result sends a
            // failure. It travels in JSON under the name RequestStatus.
            Result = new ResultInformation(false, string.Empty);
        }

        /// <summary>
        /// Tells the "result" of the command - i.e. the overall outcome from the command such as passed/failed and a message string explaining the outcome.
        /// </summary>
        [JsonProperty("RequestStatus")]
        public ResultInformation Result { get; set; }
    }
}
