using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace LORRIVEX.Comms.DeviceScanner
{
    /// <summary>
    /// Error codes for a device. The information is sent back as a 
    /// UDP datagram after an attempt to set device parameters
    /// was made.
    /// </summary>
    public class LORRIVEXDeviceErrors
    {
        #region private data members

        /// <summary>
        /// Codes as the device sends them. Zero means success, and positive values are set locally
        /// to track updated parameters.
        /// </summary>
        private const int ErrorCodeUnknownParameter = -1;
        private const int ErrorCodeParameterIsReadOnly = -2;
        private const int ErrorCodeInternalError = -3;
        private const int ErrorCodeInvalidValue = -4;
        private const int ErrorCodeNewParameterRequiresRestart = -5;
        private const int ErrorCodeParameterGroupIncomplete = -6;

        private Dictionary<string, int> _errorCodes;
        private string _identification;

        #endregion private data members


        #region public stuff

        /// <summary>
        /// Number of error codes
        /// </summary>
        public int Count {
            get {return _errorCodes.Count;}
        }

        /// <summary>
        /// Returns the Error Code for the given parameter, or zero
        /// if the parameter has no known error
        /// (only use in immediate mode).
        /// Various error codes may be set to positive values in order 
        /// to keep track of whether a parameter was updated.
        /// </summary>
        public int this[string parameter_name] {
            get {
                int result = 0;
                
                if (_errorCodes.ContainsKey(parameter_name))
                    result = _errorCodes[parameter_name];
				
                return result;
            }
			set 
			{
				// MAC identifies the device and is kept apart in _identification, so it may never
				// appear as an error entry.
				if (parameter_name.Equals("MAC"))
					throw new ArgumentException("Cannot make error code for the MAC Address ");
				_errorCodes[parameter_name] = value;
			}
        }

        public bool IsRestarting{
			// A single restart code on any parameter marks the whole device as restarting.
			get{ return _errorCodes.ContainsValue(ErrorCodeNewParameterRequiresRestart);}
		}

        /// <summary>
        /// Time when the last error code was sent, to ensure
        /// the errors are still remembered.
        /// </summary>
        public DateTime? LastUpdateTime {get; set;}

        public IEnumerable<string> DescriptiveTexts {
            get {
                foreach (string param in _errorCodes.Keys) {
					yield return GetDescriptiveText(param, _errorCodes[param]);
                }
            }
        }

        /// <summary>
        /// Constructor. Initially creates an empty list of error codes.
        /// </summary>
        public LORRIVEXDeviceErrors(string macAddress) {
            _errorCodes = new Dictionary<string,int>();
            _identification = macAddress;
        }

		/// <summary>
		/// Used only for parsed datagrams. The identification is filled from the MAC pair, if the
		/// datagram has one.
		/// </summary>
		private LORRIVEXDeviceErrors(DateTime lastAnswer){
			_errorCodes = new Dictionary<string,int>();
			LastUpdateTime = lastAnswer;
		}
		
        /// <summary>
        /// Returns true iff the error codes belong to the device with
        /// the argument MAC address.
        /// </summary>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        public bool Identified(string macAddress) {
			// The comparison is exact and case-sensitive, so both MAC strings must be in the same
			// form.
			return _identification != null && _identification.Equals(macAddress);
        }

        /// <summary>
        /// Construct a LORRIVEXDeviceErrors object from a UDP datagram contents.
        /// </summary>
        /// <param name="datagram"></param>
        /// <returns></returns>
        public static LORRIVEXDeviceErrors ParseDatagram(string datagram, DateTime lastUpdateTime, IPEndPoint sender) {            
			LORRIVEXDeviceErrors result = null;
            char[] sep = null;
            int i = 0;
            string name = string.Empty;
            string value = string.Empty;
            
			result = new LORRIVEXDeviceErrors(lastUpdateTime);
            string[] txt = datagram.Split(';');
			
            foreach (string s in txt) {
                // The separator may be ':' or '='. The first one found splits the pair, so "A=1"
                // gives name "A" and value "1".
                sep = new char[]{':','='};
                i = s.IndexOfAny(sep);
                // must start with a <name> , so i must be >0
                if (i >= 1) {
                    name = s.Substring(0,i);
                    value = s.Substring(i+1);
                    if (IsWellFormedPair(name, value)) {
                        if (name == "MAC") {
                            result._identification = GATUDPProtocol.DecodeMACAddress(value);
                        } else {
                            // An unexpected code throws and aborts the whole parse; later pairs
                            // are not read. A repeated name keeps its last value.
                            result[name] = GetErrorCode(value);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a UDP datagram containing the parameter error codes.
        /// </summary>
        /// <param name="preamble"></param>
        /// <returns></returns>
        public string BuildDatagram(string preamble) {
            StringBuilder sb = null;
			
			sb = new StringBuilder(preamble);
            // MAC is always written first, followed by the codes in dictionary order.
            // ParseDatagram accepts this format back.
            sb.AppendFormat("MAC={0};", GATUDPProtocol.EncodeMACAddress(_identification));
            foreach (string p in _errorCodes.Keys) {
                sb.AppendFormat("{0}={1};", p, _errorCodes[p]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows all recorded error codes.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            return BuildDatagram("");
        }


        #endregion public stuff

        #region private stuff
        #region private methods

        // for a given error code, build a descriptive text
        private static string GetDescriptiveText(string parameter, int errorCode) {
            string result = string.Empty;

            switch (errorCode) {
                case ErrorCodeUnknownParameter:
                    result = string.Format("Parameter '{0}' is unknown",parameter);
                    break;
                case ErrorCodeParameterIsReadOnly:
                    result = string.Format("Parameter '{0}' could not be set (read only)",parameter);
                    break;
                case ErrorCodeInternalError:
                    result = string.Format("Parameter '{0}' could not be set (internal device error)",parameter);
                    break;
                case ErrorCodeInvalidValue:
                    result = string.Format("Parameter '{0}' could not be set (invalid value)",parameter);
                    break;
				case ErrorCodeNewParameterRequiresRestart:
					result = string.Format("Device is restarting due to setting of parameter '{0}'", parameter);
					break;
				case ErrorCodeParameterGroupIncomplete:
					result = String.Format("Parameter '{0}' can not be set without other parameters", parameter);
					break;
                case 0:
                    result = string.Format("Parameter '{0}' was set successfully", parameter);
                    break;
                default:
                    result = string.Format("Device returned error code {0} when trying to set parameter '{1}'", errorCode, parameter);
                    break;
            }
            return result;
        }

        // tests whether a datagram fills a name-value pair format, 
        // i.e. starts with a nonblank name and continues with something
        private static bool IsWellFormedPair(string name, string value) {
            return (name.Trim().Length > 0 && value.Trim().Length > 0);
        }

        private static int GetErrorCode(string code) {
            int result = 1;
            
			switch (code) {
				// Only the codes 0 to -6 are accepted, exactly as spelled; "+0" or " -1" throw.
				// The initial 1 is never returned.
				case "0": case "-1": case "-2": case "-3": case "-4": case "-5": case "-6":
                    // these error codes occur in the datagram
					result = Int32.Parse(code);
					break;
				default:
					throw new ArgumentException(typeof(LORRIVEXDeviceErrors) + ".GetErrorCode cannot handle code=" + code);
			}
			return result;
		}
        #endregion private methods
        #endregion private stuff
    }
}
