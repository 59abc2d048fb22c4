/*
 * Outcome of a JSON request: success and cancel flags, a result text and code, and lists of errors
 * and warnings.
 */
using System.Collections.Generic;

namespace JallaBex.Device.IO.Pelnorex.Json
{
    public class ResponseStatus
    {
        public bool Successful { get; set; }
        public bool Cancelled { get; set; }
        public string ResultText { get; set; }
        public int ResultCode { get; set; }
        public List<string> Errors { get; set; }
        public List<string> Warnings { get; set; }
    }
}
