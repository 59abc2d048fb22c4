using System;

namespace LORRIVEX.Framework
{
    /// <summary>
    /// The overall outcome of a command: passed/failed and a message explaining it. Sent in JSON
    /// as "RequestStatus"; the member names are those the reading side of that message uses
    /// (Successful, ResultText).
    /// </summary>
    [Serializable]
    public class ResultInformation
    {
        /// <summary>
        /// Creates the result. Json.NET fills the instance a response already holds, so the
        /// properties are settable.
        /// </summary>
        public ResultInformation(bool successful, string resultText)
        {
            Successful = successful;
            ResultText = resultText;
        }

        /// <summary>
        /// True if the command passed.
        /// </summary>
        public bool Successful { get; set; }

        /// <summary>
        /// Message explaining the outcome.
        /// </summary>
        public string ResultText { get; set; }
    }
}
