using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace LORRIVEX.Comms.DeviceScanner
{
	/// <summary>
	/// A collection of device paramaters, plus status/error information
	/// These functions relate purely to the state of the parameters. No networking or I/O is performed
	/// Thus, this class should be 100% portable to all platforms
	/// </summary>
	public class LORRIVEXDeviceParameters
	{
		private readonly Dictionary<string, string> _parameters;    // parameter names and values
		private readonly Dictionary<string, bool> _readOnly;        // readonly flags (stored separately
																	// from _parameters because one contains the value and the other contains something different (true/false)
																	// which wouldn't dothe job if we used a single dictionary) 

		/// <summary>
		/// Gets or sets the named parameter
		/// </summary>
		/// <param name="index">Parameter name</param>
		/// <returns>Value of the named parameter or null if none was found</returns>
		public string this[string index]
		{
			get
			{
				string retval = null;

				string value;
				if (_parameters.TryGetValue(index, out value))
				{
					retval = value;
				}

				return retval;
			}
			set
			{
				// Setting null removes the parameter and its read-only flag together.
				if (value == null)
				{
					_parameters.Remove(index);
					_readOnly.Remove(index);
				}
				else
				{
					_parameters[index] = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the time at which the paramaters were last obtained from the device
		/// </summary>
		/// <remarks>
		/// Used to display "stale" status, etc
		/// </remarks>
		public DateTime? LastScanTime { get; set; }

		/// <summary>
		/// ctor
		/// </summary>
		public LORRIVEXDeviceParameters()
		{
			_parameters = new Dictionary<string, string>();
			_readOnly = new Dictionary<string, bool>();
		}

		/// <summary>
		/// Sets the read-only flag of this parameter
		/// </summary>
		/// <param name="name">Parameter name</param>
		/// <param name="isReadOnly">True if the parameter is read only</param>
		public void SetReadOnly(string name, bool isReadOnly)
		{
			// Only true is stored, so an absent entry means writable.
			if (isReadOnly)
			{
				_readOnly[name] = true;
			}
			else
			{
				_readOnly.Remove(name);
			}
		}

		/// <summary>
		/// Determines whether the named parameter is read-only
		/// </summary>
		/// <param name="name">Parameter name</param>
		/// <returns>True if the named parameter is read-only</returns>
		public bool IsReadOnly(string name)
		{
			bool retval = false;

			bool value;
			if (_readOnly.TryGetValue(name, out value))
			{
				retval = value;
			}

			return retval;
		}

		/// <summary>
		/// Replaces (and adds) all parameters with new ones.
		/// </summary>
		/// <param name="newValues">New parameters</param>
		/// <param name="errors">If not null, has the errors of the new parameters cleared</param>
		public void SetNewParameters(LORRIVEXDeviceParameters newValues, LORRIVEXDeviceErrors errors)
		{
			LastScanTime = newValues.LastScanTime;

			foreach (string key in newValues._parameters.Keys)
			{
				_parameters[key] = newValues._parameters[key];
				// Read-only is sticky here: a parameter stays read-only if either set marks it.
				SetReadOnly(key, newValues.IsReadOnly(key) || IsReadOnly(key));

				// The MAC address is singled out for special treatment
				if (errors != null && !key.Equals("MAC"))
				{
					// Error code 0 is set for every new key except MAC. Keys absent from newValues
					// keep their value and error.
					errors[key] = 0;
				}
			}
		}

		/// <summary>
		/// Overwrites the existing values with whatever is in the param (LastScanTime included)
		/// </summary>
		/// <param name="newValues">The new set of parameters</param>
		public void OverwriteParameters(LORRIVEXDeviceParameters newValues)
		{
			LastScanTime = newValues.LastScanTime;

			foreach (string key in newValues._parameters.Keys)
			{
				// Parameters read-only in this set are never overwritten; writable ones take both
				// the new value and the new flag.
				if (!IsReadOnly(key))
				{
					_parameters[key] = newValues._parameters[key];
					SetReadOnly(key, newValues.IsReadOnly(key));
				}
			}
		}

		/// <summary>
		/// Incorporates the newly scanned parameters from another LORRIVEXDeviceParameters object into this one, and 
		/// resolves any errors returned from the device telling us what the current values of the parameters are.
		/// </summary>
		/// <param name="other">Another LORRIVEXDeviceParameters object that the newly scanned paramters from the device</param>
		/// <param name="errors">Any errors returned from the device telling us what the current parameters should be</param>
		/// <returns>Any errors that percolate up to the top level uninitiated by the target</returns>
		public LORRIVEXDeviceErrors Consolidate(LORRIVEXDeviceParameters other, LORRIVEXDeviceErrors errors)
		{
			LORRIVEXDeviceErrors retval = null;
			LORRIVEXDeviceErrors retained = null;

			// The scan time comes from the error report, not from other.
			LastScanTime = errors.LastUpdateTime;

			// Requires a "MAC" entry in this set, else the lookup throws KeyNotFoundException;
			// errors must not be null.
			retained = new LORRIVEXDeviceErrors(_parameters["MAC"]);

			foreach (string key in other._parameters.Keys)
			{
				// Only keys reported with code 0 (no error) take the new value; a key with any other code
				// keeps its old value and has its code copied into the returned set.
				if (errors[key] == 0)
				{
					_parameters[key] = other._parameters[key];
					// This writes the flag directly, so a false entry may be stored; IsReadOnly
					// returns the stored value, so that reads the same as no entry.
					_readOnly[key] = IsReadOnly(key) || other.IsReadOnly(key);
				}
				else
				{
					retained[key] = errors[key];
				}
			}

			// Null, not an empty set, signals that every scanned key was accepted.
			if (retained.Count > 0)
			{
				retval = retained;
			}

			return retval;
		}

		/// <summary>
		/// Parses a datagram into the represented set of parameters
		/// </summary>
		/// <param name="datagram">String containing parameters, supplied by the device</param>
		/// <param name="lastScanTime">Time the datagram was received, if available</param>
		/// <returns>A new instance of the set of parameters obtained from the device via the UDP datagram</returns>
		public static LORRIVEXDeviceParameters ParseDatagram(string datagram, DateTime? lastScanTime)
		{
			LORRIVEXDeviceParameters retval = null;

			char[] sepStyles = null;
			int nSepIndex;
			string strName = String.Empty;
			bool fIsReadOnly = false;
			string strValue = String.Empty;

			retval = new LORRIVEXDeviceParameters {LastScanTime = lastScanTime};

			foreach(string param in datagram.Split(';'))
			{
				sepStyles = new char[] {':', '='};
				nSepIndex = param.IndexOfAny(sepStyles);
				// Requiring an index of at least 1 skips empty segments (such as the one after a
				// trailing ';'), segments with no separator, and segments with an empty name.
				if (nSepIndex >= 1)
				{
					strName = param.Substring(0, nSepIndex);
					// ':' marks a read-only parameter and '=' a writable one; only the first
					// separator counts, so later ':' or '=' stay in the value.
					fIsReadOnly = param[nSepIndex] == ':';
					strValue = param.Substring(nSepIndex + 1);


					// Parameter names prefixed with IF are stored without the prefix
					if (strName.StartsWith("IF"))
					{
						strName = strName.Substring(2);
					}

					retval[strName] = GATUDPProtocol.DecodeParameter(strName, strValue);
					retval.SetReadOnly(strName, fIsReadOnly);
				}
			}

			return retval;
		}

		/// <summary>
		/// Builds a datagram from the current set of parameters
		/// </summary>
		/// <param name="preamble">A string added to the beginning of the returned datagram.</param>
		/// <remarks>
		/// <para>The <paramref name="preamble"/> may be used to supply a password or similar parameter when 
		/// the target implementation requires such a prefix.</para>
		/// <para>If the current parameter set specifies DHCPON, it is sent directly after the MAC address,
		/// otherwise no value is sent for DHCPON.</para>
		/// <para>Any read-only parameters in the current set are not sent.</para>
		/// </remarks>
		/// <returns>A datagram suitable to use to write these parameters to the device</returns>
		public string BuildUnicastDatagram(string preamble)
		{
			StringBuilder sb = null;

			sb = new StringBuilder(preamble);

			// MAC is required here, else KeyNotFoundException. It goes first with the IF prefix,
			// which ParseDatagram strips when reading.
			sb.AppendFormat("IFMAC={0};", GATUDPProtocol.EncodeMACAddress(_parameters["MAC"]));

			// DHCPON is sent straight after MAC, even when it is marked read-only.
			if (_parameters.ContainsKey("DHCPON"))
			{
				sb.AppendFormat("DHCPON={0};", GATUDPProtocol.EncodeParameter("DHCPON", _parameters["DHCPON"]));
			}

			foreach (string key in _parameters.Keys)
			{
				// MAC and DHCPON are already written, and PROT and read-only parameters are never
				// sent. For example {MAC, DHCPON, IP} gives "IFMAC=..;DHCPON=..;IP=..;" after the
				// preamble.
				if (!("MAC".Equals(key) || "DHCPON".Equals(key) || "PROT".Equals(key) || IsReadOnly(key)))
				{
					sb.AppendFormat("{0}={1};", key, GATUDPProtocol.EncodeParameter(key, _parameters[key]));
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns a LORRIVEXDeviceParameters object containing parameters and their values from <paramref name="set1"/> that are not identical to those in <paramref name="set2"/>
		/// </summary>
		/// <param name="set1">First set of LORRIVEXDeviceParameters</param>
		/// <param name="set2">Second set of LORRIVEXDeviceParameters</param>
		/// <returns>A LORRIVEXDeviceParameters object containing parameters and their values from <paramref name="set1"/> that are not identical to those in <paramref name="set2"/></returns>
		public static LORRIVEXDeviceParameters operator -(LORRIVEXDeviceParameters set1, LORRIVEXDeviceParameters set2)
		{
			LORRIVEXDeviceParameters retval = null;
			LORRIVEXDeviceParameters tempRetVal = null;

			tempRetVal = new LORRIVEXDeviceParameters();

			foreach (string key in set1._parameters.Keys)
			{
				// MAC is always copied so the result still names its device. A key that set2 lacks
				// gives null there, so it counts as different.
				if ("MAC".Equals(key) || !set1[key].Equals(set2[key]))
				{
					tempRetVal[key] = set1[key];
					tempRetVal.SetReadOnly(key, set1.IsReadOnly(key));
				}
			}

			// Only MAC means nothing differs, so null is returned. For example, {MAC, IP=1, GW=2}
			// minus {MAC, IP=1, GW=3} gives {MAC, GW=2}.
			if (tempRetVal._parameters.Count > 1)
			{
				retval = tempRetVal;
			}

			return retval;
		}

		/// <summary>
		/// Writes the current contents of the set of parameters to a supplied XmlWriter
		/// </summary>
		/// <param name="writer">XmlWriter to write to</param>
		/// <remarks>
		/// The calling code <b>must</b> ensure that the XmlWriter is in the correct position in the
		/// output stream to receive a set of parameter settings
		/// </remarks>
		public void WriteXML(XmlWriter writer)
		{
			foreach (string key in _parameters.Keys)
			{
				// The parameter name becomes the element name, so it must be a valid XML name.
				// LastScanTime is not written.
				writer.WriteStartElement(key);
				if (IsReadOnly(key))
				{
					// The attribute is written only when true; ReadXML treats only the exact text
					// "true" as read-only.
					writer.WriteAttributeString("readonly", "true");
				}
				writer.WriteValue(_parameters[key]);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Pulls a set of parameters from an XmlDocument into this object
		/// </summary>
		/// <param name="deviceXml">XmlDocument containing the set of parameters</param>
		public void ReadXML(XmlDocument deviceXml)
		{
			string name = string.Empty;
			string value = string.Empty;
			XmlAttribute readOnlyAttr = null;
			bool isReadOnly = false;

			// This merges into the existing set: parameters not in the document keep their values
			// and flags.
			foreach (XmlNode deviceNode in deviceXml.DocumentElement.ChildNodes)
			{
				name = deviceNode.Name;
				value = deviceNode.InnerText;
				_parameters[name] = value;

				readOnlyAttr = deviceNode.Attributes["readonly"];
				isReadOnly = readOnlyAttr != null && readOnlyAttr.Value.Equals("true");
				SetReadOnly(name, isReadOnly);
			}
		}

		/// <summary>
		/// Compares <paramref name="set1"/> to <paramref name="set2"/>, and returns true if they are not identical
		/// </summary>
		/// <param name="set1">First set of parameters</param>
		/// <param name="set2">Second set of parameters</param>
		/// <returns>True if <paramref name="set1"/> and <paramref name="set2"/> are not identical</returns>
		/// <remarks>
		/// For this calculation, the current LastScanTime is discarded, so this function can be used to
		/// determine if the current parameters have changed based on values read from the device.
		/// </remarks>
		public static bool operator !=(LORRIVEXDeviceParameters set1, LORRIVEXDeviceParameters set2)
		{
			return !(Equals(set1, set2));
		}

		/// <summary>
		/// Compares <paramref name="set1"/> to <paramref name="set2"/>, and returns true if they are identical
		/// </summary>
		/// <param name="set1">First set of parameters</param>
		/// <param name="set2">Second set of parameters</param>
		/// <returns>True if <paramref name="set1"/> and <paramref name="set2"/> are identical</returns>
		public static bool operator ==(LORRIVEXDeviceParameters set1, LORRIVEXDeviceParameters set2)
		{
			return Equals(set1, set2);
		}

		/// <summary>
		/// See if this object is equivalent to another object
		/// </summary>
		/// <param name="obj">Other object</param>
		/// <returns>True if the two objects are the same</returns>
		public override bool Equals(object obj)
		{
			bool retval = false;

			if (ReferenceEquals(this, obj))
			{
				retval = true;
			}
			else
			{
				retval = Equals(obj as LORRIVEXDeviceParameters);
			}

			return retval;
		}

		/// <summary>
		/// Gets a hash code for this object
		/// </summary>
		/// <returns>A hash code for this object</returns>
		public override int GetHashCode()
		{
			return _parameters.GetHashCode();
		}

		/// <summary>
		/// Returns a string containing the current set of parameters
		/// </summary>
		/// <returns>A string containing the current set of parameters</returns>
		public override string ToString()
		{
			StringBuilder sb = null;

			sb = new StringBuilder();
			foreach (string key in _parameters.Keys)
			{
				// Same ':'/'=' convention as ParseDatagram, but values are not encoded and MAC has
				// no IF prefix.
				sb.AppendFormat("{0}{1}{2};", key, IsReadOnly(key) ? ':' : '=', _parameters[key]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Determines if this object is equivalent to another LORRIVEXDeviceParameters object.
		/// </summary>
		/// <param name="other">Other LORRIVEXDeviceParameters object</param>
		/// <returns>True if the two objects are the same</returns>
		/// <remarks>
		/// Used internally by the equality and inequality operators 
		/// </remarks>
		protected bool Equals(LORRIVEXDeviceParameters other)
		{
			bool retval = false;

			if (other == (LORRIVEXDeviceParameters)null)
			{
				retval = false;
			}
			else if (_parameters.Count != other._parameters.Count)
			{
				retval = false;
			}
			else
			{
				retval = true;
				foreach (string key in _parameters.Keys)
				{
					if (!Equals(_parameters[key], other[key]))
					{
						retval = false;
						break;
					}
				}
			}

			return retval;
		}
	}
}
