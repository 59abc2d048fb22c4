/*
 * Encodes and decodes device parameter values carried in ASCII UDP datagrams, and builds the
 * sockets and endpoints used to reach devices. A restricted parameter travels as four hex digits:
 * a bitmask of the options the device supports, then a bitmask of its current option. It is shown
 * as text like "Current(A|B|C)". DecodeRestrictedParameter builds that text through SelectCurrent,
 * SelectKnown and JoinRestrictedParameter, and EncodeRestrictedParameter turns it back into a
 * decimal bit value with the help of SplitRestrictedParameter. DecodeParameter and EncodeParameter
 * pick the converter by parameter name, and a received datagram should pass CheckDatagramPreamble
 * before GetDatagramBody strips its preamble.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace LORRIVEX.Comms.DeviceScanner
{
    public class GATUDPProtocol
    {
        /// <summary>
        /// Member values are single bits whose positions match _protocols, so value 1 &lt;&lt; i
        /// names _protocols[i]. DecodeProtocol parses a digit into these values and EncodeProtocol
        /// writes them back as decimal text.
        /// </summary>
        private enum Protocol
        {
            FLEX = 0x01,
            FUNLINE = 0x02,
            NTG = 0x04,
            G7 = 0x08
        };

        /// <summary>
        /// Devices are addressed on this port by GetIPEndPoint and both GetBroadcastIPEndPoint
        /// overloads, while local sockets bind to the client port below.
        /// </summary>
        public const Int32 LORRIVEX_UDP_SERVER_PORT = 8216;
        public const Int32 LORRIVEX_UDP_CLIENT_PORT = 8217;
        public const String GET_REQUEST_PREAMBLE = "GET;";
        public const String SET_REQUEST_PREAMBLE = "SET;";
        /// <summary>
        /// Reply preambles are five characters, one more than the request preambles.
        /// CheckDatagramPreamble compares exactly five bytes, and GetDatagramBody skips this length
        /// for both GET and SET replies.
        /// </summary>
        public const String GET_REPLY_PREAMBLE = "#GET;";
        public const String SET_REPLY_PREAMBLE = "#SET;";


        /// <summary>
        /// In each option table, index i is the device's bit 1 &lt;&lt; i, so the order must not
        /// change; for example "RS485" at index 1 is bit 0x02 on the wire.
        /// </summary>
        private static readonly String[] _serialInterfaceType = { "RS232", "RS485", "Modem" };
        private static readonly String[] _stopBits = { "1", "1.5", "2" };
        private static readonly String[] _dataBits = { "7", "8" };
        private static readonly String[] _baudRate = { "9600", "19200", "38400", "57600" };
        private static readonly String[] _parities = { "None", "Even", "Odd" };
        private static readonly String[] _protocols = { "FLEX", "FUNLINE", "NTG", "G7" };

        /// <summary>
        /// Each Decode/Encode pair below passes its own table to the shared restricted-parameter
        /// helpers. The decoders take the four-hex-digit form and the encoders take the
        /// "Current(A|B)" form.
        /// </summary>
        public static String DecodeSerialInterfaceType(String value)
        {
            String retVal = String.Empty;
            return DecodeRestrictedParameter(value, _serialInterfaceType);
        }
        public static String EncodeSerialInterfaceType(String value)
        {
            String retVal = String.Empty;
            return EncodeRestrictedParameter(value, _serialInterfaceType);
        }
        public static String DecodeStopBits(String value)
        {
            String retVal = String.Empty;
            return DecodeRestrictedParameter(value, _stopBits);
        }
        public static String EncodeStopBits(String value)
        {
            String retVal = String.Empty;
            return EncodeRestrictedParameter(value, _stopBits);
        }
        public static String DecodeDataBits(String value)
        {
            String retVal = String.Empty;
            return DecodeRestrictedParameter(value, _dataBits);
        }
        public static String EncodeDataBits(String value)
        {
            String retVal = String.Empty;
            return EncodeRestrictedParameter(value, _dataBits);
        }
        public static String DecodeBaudRate(String value)
        {
            String retVal = String.Empty;
            return DecodeRestrictedParameter(value, _baudRate);
        }
        public static String EncodeBaudRate(String value)
        {
            String retVal = String.Empty;
            return EncodeRestrictedParameter(value, _baudRate);
        }
        public static String DecodeParity(String value)
        {
            String retVal = String.Empty;
            return DecodeRestrictedParameter(value, _parities);
        }
        public static String EncodeParity(String value)
        {
            String retVal = String.Empty;
            return EncodeRestrictedParameter(value, _parities);
        }
        /// <summary>
        /// Only the last character is kept, and Enum.Parse reads it as a number: "0701" becomes
        /// "1", giving "FLEX", and "0708" gives "G7". A digit that names no member, such as "3",
        /// comes back as "3". A non-digit such as "F" makes Enum.Parse throw ArgumentException,
        /// which is not caught here.
        /// </summary>
        public static String DecodeProtocol(String value)
        {
            String retVal = String.Empty;
            if (value.Length > 1)
            {
                value = value.Substring(value.Length - 1);
            }
            Protocol prot = (Protocol)Enum.Parse(typeof(Protocol), value);      // value is hexassci
            retVal = prot.ToString();
            return retVal;
        }
        /// <summary>
        /// Converts a protocol name to the decimal text of its bit, so "G7" gives "8" and "FLEX"
        /// gives "1"; a name that matches no member gives String.Empty.
        /// </summary>
        public static String EncodeProtocol(String value)
        {
            String retVal = String.Empty;
            String valueTrimmed = string.Empty;
            // Parentheses are stripped only when a literal "()" pair is present, so "NTG()"
            // becomes "NTG". Text with options between the parentheses, such as "NTG(FLEX|NTG)",
            // is compared as it is and matches no name.
            if (value.Contains("()"))
            {
                valueTrimmed = Regex.Replace(value, @"[\(\)]", "", RegexOptions.IgnoreCase);
            }
            else
            {
                valueTrimmed = value;
            }


            if (valueTrimmed == Protocol.FLEX.ToString())
            {
                // ChangeType with the enum's type code yields the underlying Int32, so ToString
                // gives the number rather than the member name.
                retVal = Convert.ChangeType(Protocol.FLEX, Protocol.FLEX.GetTypeCode()).ToString();
            }
            if (valueTrimmed == Protocol.FUNLINE.ToString())
            {
                retVal = Convert.ChangeType(Protocol.FUNLINE, Protocol.FUNLINE.GetTypeCode()).ToString();
            }
            if (valueTrimmed == Protocol.NTG.ToString())
            {
                retVal = Convert.ChangeType(Protocol.NTG, Protocol.NTG.GetTypeCode()).ToString();
            }
            if (valueTrimmed == Protocol.G7.ToString())
            {
                retVal = Convert.ChangeType(Protocol.G7, Protocol.G7.GetTypeCode()).ToString();
            }
            return retVal;
        }
        public static String DecodeIPAddress(String address)
        {
            String retVal = null;
            // Null, empty or whitespace-only input returns null without parsing.
            if (address != null && address.Trim().Length > 0)
            {
                try
                {
                    retVal = String.Join(".", Array.ConvertAll(address.Split('.'), digits => Byte.Parse(digits).ToString()));
                }
                catch (Exception)
                {
                    retVal = null;
                }
            }
            return retVal;
        }
        public static String DecodeMACAddress(String address)
        {
            String retVal = null;
            if (address == null)
            {
                retVal = null;
            }
            else
            {
                retVal = address;
                // Colons are inserted from position 10 down to 2 so that each insertion does not
                // shift the positions still to come: "0011223344AA" becomes "00:11:22:33:44:AA". A
                // string shorter than 10 characters makes Insert throw
                // ArgumentOutOfRangeException, which is not caught here.
                for (Int32 i = 10; i > 0; i -= 2)
                {
                    retVal = retVal.Insert(i, ":");
                }
            }
            return retVal;
        }
        public static String EncodeMACAddress(String address)
        {
            String retVal = null;
            if (address == null)
            {
                retVal = null;
            }
            else
            {
                try
                {
                    // Removing every colon reverses DecodeMACAddress: "00:11:22:33:44:AA" becomes
                    // "0011223344AA".
                    retVal = String.Join("", address.Split(':'));
                }
                catch (Exception)
                {
                    retVal = null;
                }
            }
            return retVal;
        }
        public static String DecodeParameter(String name, String value)
        {
            String retVal = null;
            // Chooses a decoder by parameter name; both date-time names and any name not listed
            // return the raw value unchanged.
            switch (name)
            {
                case "DATETIME.UTC":
                case "DATETIME":
                    retVal = value;
                    break;
                case "MAC":
                    retVal = DecodeMACAddress(value);
                    break;
                case "IP":
                case "SNM":
                case "GTW":
                case "DHCPIP":
                case "DHCPSNM":
                case "DHCPGTW":
                case "DNS1":
                case "DNS2":
                case "WINS1":
                case "WINS2":
                case "TIMESYNCIP":
                    retVal = DecodeIPAddress(value);
                    break;
                case "RSTYPE":
                    retVal = DecodeSerialInterfaceType(value);
                    break;
                // Stop bits, parity and data bits decode to null here, while EncodeParameter still
                // encodes them.
                case "RSSTOPB":
                    retVal = null;
                    break;
                case "RSPAR":
                    retVal = null;
                    break;
                case "RSBAUD":
                    retVal = DecodeBaudRate(value);
                    break;
                case "RSDATA":
                    retVal = null;
                    break;
                case "PROT":
                    retVal = DecodeProtocol(value);
                    break;
                case "ADR":
                    retVal = DecodeInteger(value);
                    break;
                case "FW":
                    retVal = DecodeVersionNumber(value);
                    break;
                default:
                    retVal = value;
                    break;
            }
            return retVal;
        }
        /// <summary>
        /// returns a full functionality version number from short readout. readout from device is 11.8.0; Returns 11.8.0.
        /// </summary>
        public static string DecodeVersionNumber(string shortNumber)
        {
            string retVal = "";
            string[] splitVersionNumber;
            try
            {
                if (shortNumber != "")       // if the readout was ok
                {
                    splitVersionNumber = shortNumber.Split('.');
                    for (int i = 0; i < 3; i++)
                    {
                        if (splitVersionNumber.Length > i)
                        {
                            // Leading zeros are removed from each of the first three parts, but a
                            // single "0" is kept, so "011.08.0" becomes "11", "8" and "0". An
                            // empty part, as in "11..0", makes Substring throw, and the catch
                            // returns the input unchanged.
                            while (splitVersionNumber[i].Substring(0, 1) == "0" && splitVersionNumber[i].Length > 1)
                            {
                                splitVersionNumber[i] = splitVersionNumber[i].Substring(1, splitVersionNumber[i].Length - 1);
                            }
                        }
                    }

                    // A two-part readout whose second part has at least two digits has its last
                    // digit split off as the third part: "11.80" gives "11.8.0".
                    if (splitVersionNumber.Length == 2 && splitVersionNumber[1].Length >= 2)
                    {
                        retVal = splitVersionNumber[0] + "." + splitVersionNumber[1].Substring(0, splitVersionNumber[1].Length - 1) + "." + splitVersionNumber[1].Substring(splitVersionNumber[1].Length - 1);
                    }
                    else
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            if (splitVersionNumber.Length >= i + 1)         // number exists. 
                            {
                                if (retVal == "")
                                {
                                    retVal = splitVersionNumber[i];
                                }
                                else
                                {
                                    retVal = retVal + "." + splitVersionNumber[i];
                                }
                            }
                            else
                            {
                                if (retVal == "")
                                {
                                    retVal = "0";
                                }
                                else
                                {
                                    retVal = retVal + ".0";
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                retVal = shortNumber;
            }
            // An empty readout skips all parsing and ends here as "0.0.0". A null readout throws
            // inside the try, the catch sets null, and null is returned.
            if (retVal == "")
            {
                retVal = "0.0.0";
            }
            return retVal;
        }
        public static String EncodeParameter(String name, String value)
        {
            String retVal = null;
            // Counterpart of DecodeParameter for settable names. Addresses are sent as given and
            // restricted parameters become decimal bit values. Names with no case here, such as
            // ADR or FW, pass through unchanged.
            switch (name)
            {
                case "MAC":
                    retVal = EncodeMACAddress(value);
                    break;
                case "IP":
                case "SNM":
                case "GTW":
                case "DHCPIP":
                case "DHCPSNM":
                case "DHCPGTW":
                case "DNS1":
                case "DNS2":
                case "WINS1":
                case "WINS2":
                case "TIMESYNCIP":
                    retVal = value;
                    break;
                case "RSTYPE":
                    retVal = EncodeSerialInterfaceType(value);
                    break;
                case "RSSTOPB":
                    retVal = EncodeStopBits(value);
                    break;
                case "RSPAR":
                    retVal = EncodeParity(value);
                    break;
                case "RSBAUD":
                    retVal = EncodeBaudRate(value);
                    break;
                case "RSDATA":
                    retVal = EncodeDataBits(value);
                    break;
                case "PROT":
                    retVal = EncodeProtocol(value);
                    break;
                default:
                    retVal = value;
                    break;
            }
            return retVal;
        }
        public static Boolean CheckDatagramPreamble(String preamble, Byte[] receiveBytes, Int32 count)
        {
            Boolean retVal = false;
            if (count < preamble.Length)
            {
                retVal = false;
            }
            else
            {
                Byte[] preambleBytes = ASCIIEncoding.ASCII.GetBytes(preamble);
                // Exactly the first five bytes are compared, matching the five-character reply
                // preambles; the count check above ensures at least preamble.Length bytes were
                // received.
                retVal = (receiveBytes[0] == preambleBytes[0]
                          && receiveBytes[1] == preambleBytes[1]
                          && receiveBytes[2] == preambleBytes[2]
                          && receiveBytes[3] == preambleBytes[3]
                          && receiveBytes[4] == preambleBytes[4]);
            }
            return retVal;

        }
        public static String GetDatagramBody(Byte[] receiveBytes, Int32 receiveCount)
        {
            String retVal = String.Empty;
            // Skips the five preamble bytes and decodes the rest as ASCII, so for a 20-byte
            // datagram the body is bytes 5 to 19. A receiveCount below five gives a negative
            // length and GetString throws, so check the preamble first.
            retVal = ASCIIEncoding.ASCII.GetString(receiveBytes, GET_REPLY_PREAMBLE.Length, receiveCount - GET_REPLY_PREAMBLE.Length);
            return retVal;
        }
        public static Socket CreateUdpSocket(GeneralSettings settings)
        {
            // These public overloads only choose the broadcast flag and whether to bind from
            // settings or to an explicit interface; the private CreateUdpSocket overloads
            // configure the socket.
            return CreateUdpSocket(settings, false);
        }
        public static Socket CreateBroadcastSocket(GeneralSettings settings)
        {
            return CreateUdpSocket(settings, true);
        }
        public static Socket CreateBroadcastSocket(GeneralSettings settings, IPAddress networkInterface)
        {
            return CreateUdpSocket(settings, networkInterface, true);
        }
        public static IPEndPoint GetIPEndPoint(IPAddress address)
        {
            return new IPEndPoint(address, LORRIVEX_UDP_SERVER_PORT);
        }
        public static IPEndPoint GetBroadcastIPEndPoint(GeneralSettings settings)
        {
            IPEndPoint retVal = null;
            if (settings.UseAllNetworkInterfaces)
            {
                retVal = new IPEndPoint(IPAddress.Broadcast, LORRIVEX_UDP_SERVER_PORT);
            }
            else
            {
                try
                {
                    Byte[] addressBytes = settings.IPAddress.GetAddressBytes();
                    Byte[] maskBytes = IPAddress.Parse(settings.SubnetMask).GetAddressBytes();
                    for (Int32 i = 0; i < addressBytes.Length; i++)
                    {
                        addressBytes[i] = (Byte)(addressBytes[i] | ~maskBytes[i]);
                    }
                    retVal = new IPEndPoint(new IPAddress(addressBytes), LORRIVEX_UDP_SERVER_PORT);
                }
                catch (Exception ex)
                {
                    // A null address or an unparsable mask is logged, and the method returns null,
                    // so callers must handle a null endpoint.
                    LORRIVEX.Logging.ApplicationLogger.LogError("", ex);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Same host-bit computation without settings. Exceptions from null arguments are not
        /// caught here, and the mask must have at least as many bytes as the address.
        /// </summary>
        public static IPEndPoint GetBroadcastIPEndPoint(IPAddress address, IPAddress subNetMask)
        {
            Byte[] addressBytes = address.GetAddressBytes();
            Byte[] maskBytes = subNetMask.GetAddressBytes();
            for (Int32 i = 0; i < addressBytes.Length; i++)
            {
                addressBytes[i] = (Byte)(addressBytes[i] | ~maskBytes[i]);
            }
            return new IPEndPoint(new IPAddress(addressBytes), LORRIVEX_UDP_SERVER_PORT);
        }
        public static void SplitRestrictedParameter(ref string value, out string[] parameterList)
        {
            // "RS485(RS232|RS485|Modem)" splits into value "RS485" and list {"RS232", "RS485",
            // "Modem"}. Without a '(' the value is only trimmed of trailing ')' and the list is
            // null.
            String[] parameter = value.TrimEnd(')').Split('(');
            value = parameter[0];
            if (parameter.Length > 1)
            {
                parameterList = parameter[1].Split('|');
            }
            else
            {
                parameterList = null;
            }
        }
        public static String JoinRestrictedParameter(String value, String[] parameterList)
        {
            String retVal = String.Empty;
            // Returns null when either part is missing, which is how DecodeRestrictedParameter
            // yields null when its bitmasks select nothing.
            if (value == null || parameterList == null)
            {
                retVal = null;
            }
            else
            {
                retVal = value + "(" + String.Join("|", parameterList) + ")";
            }
            return retVal;
        }
        /// <summary>
        /// Tests bits from 0 up to the table length, at most 8, and keeps the last match, so if
        /// several bits are set the highest wins: 0x06 over the serial table gives "Modem". No set
        /// bit gives null.
        /// </summary>
        private static String SelectCurrent(Byte bitmask, String[] values)
        {
            String retVal = null;
            Byte selector = 0;
            for (Int32 i = 0; i < 8; i++)
            {
                if (i >= values.Length)
                {
                    break;
                }
                selector = (Byte)(1 << i);
                if ((selector & bitmask) == selector)
                {
                    retVal = values[i];
                }
            }
            return retVal;
        }
        /// <summary>
        /// Collects every option whose bit is set, in table order, so 0x07 gives all three serial
        /// types; it returns null instead of an empty array when none match.
        /// </summary>
        private static String[] SelectKnown(Byte bitmask, String[] values)
        {
            String[] retVal = null;
            List<String> values_ = new List<String>(8);
            Byte selector = 0;
            for (Int32 i = 0; i < 8; i++)
            {
                if (i >= values.Length)
                {
                    break;
                }
                selector = (Byte)(1 << i);
                if ((selector & bitmask) == selector)
                {
                    values_.Add(values[i]);
                }
            }
            if (values_.Count > 0)
            {
                retVal = values_.ToArray();
            }
            return retVal;
        }
        private static String DecodeRestrictedParameter(String code, String[] values)
        {
            Byte knownBits = 0;
            Byte value = 0;
            // A code that is not exactly four characters leaves both masks zero, so SelectCurrent
            // returns null and the result is null. For example, "0702" over the serial table has
            // known mask 0x07 and current 0x02, giving "RS485(RS232|RS485|Modem)". Non-hex digits
            // in a four-character code make Byte.Parse throw FormatException.
            if (code.Length == 4)
            {
                knownBits = Byte.Parse(code.Substring(0, 2), NumberStyles.HexNumber);
                value = Byte.Parse(code.Substring(2, 2), NumberStyles.HexNumber);
            }
            return JoinRestrictedParameter(SelectCurrent(value, values), SelectKnown(knownBits, values));
        }
        /// <summary>
        /// Returns null when the current value is not in the table. String.Equals here is ordinal
        /// and case-sensitive, so "RS485(RS232|RS485|Modem)" yields "2" but "rs485" yields null.
        /// </summary>
        private static String EncodeRestrictedParameter(String value, String[] known)
        {
            String retVal = null;
            // Only the current value is taken from "Current(A|B|C)"; it is matched against the
            // caller's full table, whose positions are the device's bits.
            SplitRestrictedParameter(ref value, out String[] listed);
            for (Int32 i = 0; i < 8; i++)
            {
                if (i >= known.Length)
                {
                    break;
                }
                if (known[i].Equals(value))
                {
                    // Returns a decimal bit value. For example, the third option of the table gives "4".
                    retVal = (1 << i).ToString();
                }
            }
            return retVal;
        }
        private static String DecodeInteger(String digits)
        {
            String retVal = null;
            if (digits != null)
            {
                if (digits.Trim().Length >= 1)
                {
                    // Strips leading zeros but keeps the last character: "0005" gives "5" and
                    // "000" gives "0". Null or whitespace-only input gives null, and the
                    // characters are not checked to be digits.
                    while (digits.Length > 1 && digits[0] == '0')
                    {
                        digits = digits.Substring(1);
                    }
                    retVal = digits;
                }
                else
                {
                    retVal = null;
                }
            }
            return retVal;
        }
        private static Socket CreateUdpSocket(GeneralSettings settings, Boolean broadcast)
        {
            Socket udpSocket = null;
            udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // ReceiveTimeout is in milliseconds, so a Receive on this socket throws
            // SocketException once NetworkScanTimeout passes with no datagram; the default is 2000
            // ms.
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, settings.NetworkScanTimeout);
            // ReuseAddress is set before Bind so that client port 8217 can be bound even when
            // another socket already uses it.
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (broadcast)
            {
                udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            }
            // With default settings IPAddress is IPAddress.Any, so the socket binds to port 8217
            // on all interfaces. A null address leaves the socket unbound, and the system picks a
            // local port on the first send.
            if (settings.IPAddress != null)
            {
                udpSocket.Bind(new IPEndPoint(settings.IPAddress, LORRIVEX_UDP_CLIENT_PORT));
            }
            return udpSocket;
        }
        private static Socket CreateUdpSocket(GeneralSettings settings, IPAddress networkInterface, Boolean broadcast)
        {
            Socket udpSocket = null;
            udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, settings.NetworkScanTimeout);
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (broadcast)
            {
                udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            }
            // Always binds to the given interface; a null networkInterface makes the IPEndPoint
            // constructor throw.
            udpSocket.Bind(new IPEndPoint(networkInterface, LORRIVEX_UDP_CLIENT_PORT));
            return udpSocket;
        }
    }
}
