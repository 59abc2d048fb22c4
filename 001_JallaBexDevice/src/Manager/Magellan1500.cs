/*
 * Drives a barcode scanner over a byte stream. Process splits incoming bytes into frames: replies
 * that start with SOH and end with EOT go to a pending SendAndWait call, and label frames ending
 * in a carriage return go to ProcessDecoded. ProcessDecoded strips the longest matching symbology
 * prefix and raises either a QR code event or a card number event. At start-up,
 * InitializeDeviceInformation sends the identification request through SendAndWait. Information
 * then turns the STX/ETX-delimited key-value records of the reply into properties, including
 * numbered satellite devices and a top-down reader. The handleResult field connects the caller of
 * SendAndWait with the frame parser and holds one pending request at a time.
 */
using log4net;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace JallaBex.Device.Manager
{
    public static class Datalogic
    {
        /// <summary>
        /// Label frames pushed by the scanner and replies to requests arrive interleaved in the
        /// receive buffer inherited from the base class, and Process separates them by their first
        /// byte.
        /// </summary>
        public class Magellan1500 : CardNumberDevice
        {
            /// <summary>
            /// Maps the prefix the scanner puts before each label's data to a symbology and its
            /// CodeType. Several entries share one Id (R4, RX, F, FF, A, E, s, f, P), so the Id
            /// alone does not always single out one entry.
            /// </summary>
            private class LabelType
            {
                public static readonly LabelType AnkerPlessey = new LabelType("o", CodeType.Code1D);
                public static readonly LabelType Codabar = new LabelType("%", CodeType.Code1D);
                public static readonly LabelType Code11 = new LabelType("CE", CodeType.Code1D);
                public static readonly LabelType Code128 = new LabelType("#", CodeType.Code1D);
                public static readonly LabelType Code128ISBT = new LabelType("f", CodeType.Code1D);
                public static readonly LabelType Code32 = new LabelType("A", CodeType.Code1D);
                public static readonly LabelType Code39 = new LabelType("*", CodeType.Code1D);
                public static readonly LabelType Code39CIP = new LabelType("Y", CodeType.Code1D);
                public static readonly LabelType Code39DanishPPT = new LabelType("$Y", CodeType.Code1D);
                public static readonly LabelType Code39LaPoste = new LabelType("$a", CodeType.Code1D);
                public static readonly LabelType Code39PZN = new LabelType("$Z", CodeType.Code1D);
                public static readonly LabelType Code93 = new LabelType("&", CodeType.Code1D);
                public static readonly LabelType DataBar14 = new LabelType("R4", CodeType.Code1D);
                public static readonly LabelType DataBar14Composite = new LabelType("R4", CodeType.Code1D);
                public static readonly LabelType DataBarExpanded = new LabelType("RX", CodeType.Code1D);
                public static readonly LabelType DataBarExpandedComposite = new LabelType("RX", CodeType.Code1D);
                public static readonly LabelType DataBarLimited = new LabelType("RX", CodeType.Code1D);
                public static readonly LabelType DataBarLimitedComposite = new LabelType("RX", CodeType.Code1D);
                public static readonly LabelType DataBarOmnidirectional = new LabelType("R4", CodeType.Code1D);
                public static readonly LabelType DataBarOmnidirectionalComposite = new LabelType("R4", CodeType.Code1D);
                public static readonly LabelType EAN128 = new LabelType("P", CodeType.Code1D);
                public static readonly LabelType EAN128Composite = new LabelType("\0\0", CodeType.Code1D);
                public static readonly LabelType EAN13 = new LabelType("F", CodeType.Code1D);
                public static readonly LabelType EAN13Composite = new LabelType("F", CodeType.Code1D);
                public static readonly LabelType EAN13Supplemental2Digit = new LabelType("F", CodeType.Code1D);
                public static readonly LabelType EAN13Supplemental5Digit = new LabelType("F", CodeType.Code1D);
                public static readonly LabelType EAN13P2 = new LabelType("F", CodeType.Code1D);
                public static readonly LabelType EAN13P5 = new LabelType("F", CodeType.Code1D);
                public static readonly LabelType EAN8 = new LabelType("FF", CodeType.Code1D);
                public static readonly LabelType EAN8Composite = new LabelType("FF", CodeType.Code1D);
                public static readonly LabelType EAN8Supplemental2Digit = new LabelType("FF", CodeType.Code1D);
                public static readonly LabelType EAN8Supplemental5Digit = new LabelType("FF", CodeType.Code1D);
                public static readonly LabelType EAN8P2 = new LabelType("FF", CodeType.Code1D);
                public static readonly LabelType EAN8P5 = new LabelType("FF", CodeType.Code1D);
                public static readonly LabelType Follett2of5 = new LabelType("O", CodeType.Code1D);
                public static readonly LabelType GTIN = new LabelType("G", CodeType.Code1D);
                public static readonly LabelType GTINSupplemental2Digit = new LabelType("G2", CodeType.Code1D);
                public static readonly LabelType GTINSupplemental5Digit = new LabelType("G5", CodeType.Code1D);
                public static readonly LabelType I2of5 = new LabelType("i", CodeType.Code1D);
                public static readonly LabelType I2of5IATA = new LabelType("IA", CodeType.Code1D);
                public static readonly LabelType I2of5CIPHR = new LabelType("e", CodeType.Code1D);
                public static readonly LabelType ISBN = new LabelType("I", CodeType.Code1D);
                public static readonly LabelType ISBT128Concat = new LabelType("f", CodeType.Code1D);
                public static readonly LabelType ISSN = new LabelType("n", CodeType.Code1D);
                public static readonly LabelType MSI = new LabelType("@", CodeType.Code1D);
                public static readonly LabelType Plessey = new LabelType("a", CodeType.Code1D);
                public static readonly LabelType S25 = new LabelType("s", CodeType.Code1D);
                public static readonly LabelType Standard2of5 = new LabelType("s", CodeType.Code1D);
                public static readonly LabelType Trioptic = new LabelType("$T", CodeType.Code1D);
                public static readonly LabelType UPCA = new LabelType("A", CodeType.Code1D);
                public static readonly LabelType UPCAComposite = new LabelType("A", CodeType.Code1D);
                public static readonly LabelType UPCASupplemental2Digit = new LabelType("A", CodeType.Code1D);
                public static readonly LabelType UPCASupplemental5Digit = new LabelType("A", CodeType.Code1D);
                public static readonly LabelType UPCE = new LabelType("E", CodeType.Code1D);
                public static readonly LabelType UPCEComposite = new LabelType("E", CodeType.Code1D);
                public static readonly LabelType UPCESupplemental2Digit = new LabelType("E", CodeType.Code1D);
                public static readonly LabelType UPCESupplemental5Digit = new LabelType("E", CodeType.Code1D);
                public static readonly LabelType Industrial2of5 = new LabelType("W", CodeType.Code1D);

                public static readonly LabelType AbcCodabar = new LabelType("S", CodeType.Code1D);

                /// <summary>
                /// Only entries in this group are tested for QR format in ProcessDecoded.
                /// </summary>
                public static readonly LabelType Aztec = new LabelType("Az", CodeType.Code2D);
                public static readonly LabelType DataMatrix = new LabelType("Dm", CodeType.Code2D);
                public static readonly LabelType GS1DataMatrix = new LabelType("Dg", CodeType.Code2D);
                public static readonly LabelType GS1QRCode = new LabelType("QG", CodeType.Code2D);
                public static readonly LabelType HanXin = new LabelType("$S", CodeType.Code2D);
                public static readonly LabelType MicroPDF417 = new LabelType("mP", CodeType.Code2D);
                public static readonly LabelType MicroQRCode = new LabelType("$Q", CodeType.Code2D);
                public static readonly LabelType PDF417 = new LabelType("P", CodeType.Code2D);
                public static readonly LabelType QRCode = new LabelType("QR", CodeType.Code2D);
                public static readonly LabelType Maxicode = new LabelType("MC", CodeType.Code2D);

                /// <summary>
                /// Postal entries take the same numeric path as Code1D entries in ProcessDecoded.
                /// </summary>
                public static readonly LabelType Postnet = new LabelType("$L", CodeType.CodePostal);
                public static readonly LabelType PlanetCode = new LabelType("$W", CodeType.CodePostal);
                public static readonly LabelType RoyalMail = new LabelType("$M", CodeType.CodePostal);
                public static readonly LabelType Kix = new LabelType("$U", CodeType.CodePostal);
                public static readonly LabelType AustraliaPost = new LabelType("$K", CodeType.CodePostal);
                public static readonly LabelType JapanPost = new LabelType("$R", CodeType.CodePostal);
                public static readonly LabelType IMB = new LabelType("$V", CodeType.CodePostal);
                public static readonly LabelType SwedenPost = new LabelType("$X", CodeType.CodePostal);
                public static readonly LabelType PortugalPost = new LabelType("$P", CodeType.CodePostal);

                /// <summary>
                /// The constructor is private, so the static fields above are the complete set of
                /// instances.
                /// </summary>
                private LabelType(string id, CodeType type)
                {
                    Id = id;
                    Type = type;
                }

                public string Id { get; }

                public CodeType Type { get; }
            }

            /// <summary>
            /// Code1D and CodePostal are handled alike downstream; only Code2D changes how
            /// ProcessDecoded classifies a label.
            /// </summary>
            private enum CodeType
            {
                Code1D,
                Code2D,
                CodePostal
            }

            /// <summary>
            /// A read-only view of one identification reply. Each property looks up its key and
            /// yields null when the reply lacked that record.
            /// </summary>
            private sealed class Information
            {
                /// <summary>
                /// Keys are sorted longest first so that a record such as Batt_SN9 is claimed by
                /// Batt_SN rather than by B. For example, the text STX S123 ETX STX Batt_SN9 ETX
                /// splits into S123 and Batt_SN9, giving S as 123 and Batt_SN as 9. A record
                /// matching no key is dropped. If the same key starts two records, ToDictionary
                /// throws an ArgumentException.
                /// </summary>
                public static Information Parse(byte[] response)
                {
                    List<string> keys = Keys
                        .Concat(SatelliteDevice.GetKeys())
                        .OrderByDescending(key => key.Length)
                        .ToList();

                    return new Information(encoding.GetString(response)
                        .Split(new[] { (char)Magellan1500.STX, (char)ETX }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(data => new
                        {
                            Key = keys.FirstOrDefault(key => data.StartsWith(key, StringComparison.Ordinal)),
                            Data = data
                        })
                        .Where(e => !string.IsNullOrEmpty(e.Key))
                        .ToDictionary(e => e.Key, e => e.Data.Substring(e.Key.Length)));
                }

                public string ModelNumber { get { return Get("M"); } }
                public string SerialNumber { get { return Get("S"); } }
                public string MainboardNumber { get { return Get("m"); } }
                public string ApplicationRomId { get { return Get("A"); } }
                public string ApplicationRevisionLevel { get { return Get("R"); } }
                public string ConfigurationFileId { get { return Get("C"); } }
                public string BootloaderRomId { get { return Get("B"); } }
                public string HardwareId { get { return Get("H"); } }
                public string ConnectedDevices { get { return Get("h"); } }
                public string HandheldSerialNumber { get { return Get("s"); } }
                public string DisplayHardwareType { get { return Get("c"); } }
                public string DisplayHardwareDensity { get { return Get("k"); } }
                public string UniversalInterfaceApplicationRomId { get { return Get("U"); } }
                public string UniversalInterfaceBootloaderRomId { get { return Get("u"); } }
                public string FormatterVersion { get { return Get("t"); } }
                public string DwmSdkVersion { get { return Get("d"); } }
                public string InternalScaleInformation { get { return Get("W"); } }
                public string RemoteDisplayVersion { get { return Get("D"); } }
                public string SmartEASVersion { get { return Get("E"); } }
                public string Interface
                {
                    get
                    {
                        var value = Get("I");
                        switch (value)
                        {
                            case null: return null;
                            case "05": return "RS232";
                            case "4": return "IBM-4683 Port 17";
                            case "5": return "RS232-STD";
                            case "8": return "IBM-4683 Port 5B";
                            case "10": return "USB-COM-RS232-DL";
                            case "12": return "RS232-WN";
                            case "1e": return "USB-COM-SC";
                            case "20": return "RS232-SC";
                            case "23": return "IBM-4683 Port 9B";
                            case "35": return "USB Keyboard";
                            case "40": return "USB-MAG";
                            case "43": return "RS232-MAG";
                            case "45": return "OEM USB";
                            case "47": return "USB-COM";
                            case "4D": return "USB-Composite";
                            case "77": return "USB-HID";
                            default: return "Unknown";
                        }
                    }
                }
                /// <summary>
                /// Null both when the i record is absent and when its text is not an int; for
                /// example, 2 gives 2 and x gives null.
                /// </summary>
                public int? InterfaceHandheldCount { get { var value = Get("i"); return value != null && int.TryParse(value, out int intValue) ? intValue : (int?)null; } }
                public string FPGAVersion { get { return Get("F"); } }
                public string SDRAMConfigurationVersion { get { return Get("Q"); } }
                public string IPEApplicationVersion { get { return Get("P"); } }
                public string RFScannerRadioVersion { get { return Get("r"); } }
                public string SecondModelNumber { get { return Get("X"); } }
                public string SecondSerialNumber { get { return Get("Y"); } }
                public string SecondSoftwareVersion { get { return Get("Z"); } }
                public string SecondScannerVersion { get { return Get("L"); } }
                public string SecondScannerBootloader { get { return Get("b"); } }
                public string VisionLibraryVersion { get { return Get("V"); } }
                public string VirtualScanlineLibraryVersion { get { return Get("v"); } }
                /// <summary>
                /// Always holds Count entries, built in the constructor; use IsConnected, not the
                /// array length, to tell which satellites are present.
                /// </summary>
                public SatelliteDevice[] SatelliteDevices { get; }
                /// <summary>
                /// Null unless the reply carried a T record.
                /// </summary>
                public TopDownReader TDR { get; }
                public string USBLoaderVersion { get { return Get("l"); } }
                public string SoftwareId { get { return Get("q"); } }
                public string TPUInformation { get { return Get("y"); } }
                public string BatteryCapacity { get { return Get("Batt_DesCap"); } }
                public string BatteryYear { get { return Get("Batt_Year"); } }
                public string BatteryMonth { get { return Get("Batt_Month"); } }
                public string BatterySerialNumber { get { return Get("Batt_SN"); } }
                public string BatteryModel { get { return Get("Batt_Model"); } }
                public string DeviceCategory { get { return Get("!Dev"); } }
                public string ManufacturerName { get { return Get("!Mfg"); } }
                public string ModelName { get { return Get("!Mod"); } }
                public string DeviceName { get { return Get("!DevName"); } }
                public string FirmwareRevision { get { return Get("!FWRev"); } }

                /// <summary>
                /// T and f have no property of their own here; TopDownReader reads them. Parse adds
                /// the numbered satellite keys to this list separately.
                /// </summary>
                private static readonly string[] Keys =
                {
                    "M", "S", "m", "A", "R", "C", "B", "H", "h",
                    "s", "c", "k", "U", "u", "t", "d", "W", "D",
                    "E", "I", "r", "L", "b", "X", "V", "v", "F",
                    "Q", "P", "T", "f", "l", "i", "Y", "Z", "N",
                    "q", "y",
                    "Batt_DesCap", "Batt_Year", "Batt_Month", "Batt_SN", "Batt_Model",
                    "!Dev", "!Mfg", "!Mod", "!DevName", "!FWRev"
                };
                /// <summary>
                /// Maps each key to the rest of its record after the key. The nested readers reach
                /// it through Get and ContainsKey.
                /// </summary>
                private readonly Dictionary<string, string> values;

                private Information(Dictionary<string, string> values)
                {
                    this.values = values;
                    // Runs after values is assigned, because the SatelliteDevice constructor calls
                    // ContainsKey on this instance.
                    TDR = values.ContainsKey("T") ? new TopDownReader(this) : null;
                    SatelliteDevices = Enumerable.Range(1, SatelliteDevice.Count)
                        .Select(index => new SatelliteDevice(this, index))
                        .ToArray();
                }

                private bool ContainsKey(string key)
                {
                    return values.ContainsKey(key);
                }

                private string Get(string key)
                {
                    return values.TryGetValue(key, out string value) ? value : null;
                }

                /// <summary>
                /// Reads the records of one numbered satellite by appending its index to a base
                /// key; for example, index 2 reads n2, p2, x2, a2 and z2.
                /// </summary>
                public sealed class SatelliteDevice
                {
                    /// <summary>
                    /// Shared by GetKeys and the Information constructor, so parsing and the device
                    /// array agree on indices 1 to 3.
                    /// </summary>
                    internal const int Count = 3;
                    private static readonly string[] Keys =
                    {
                        "n", "p", "x", "a", "z"
                    };
                    private readonly Information information;
                    private readonly int index;

                    public SatelliteDevice(Information information, int index)
                    {
                        // Counts as connected when any of its five records is present, even one
                        // holding empty text.
                        IsConnected = Keys.Any(key => information.ContainsKey(key + index));
                        this.information = information;
                        this.index = index;
                    }

                    /// <summary>
                    /// Yields 15 keys in the order n1, n2, n3, p1, and so on up to z3, for the
                    /// prefix matching in Parse.
                    /// </summary>
                    public static IEnumerable<string> GetKeys()
                    {
                        return Keys.SelectMany(key => Enumerable.Range(1, Count)
                            .Select(index => key + index));
                    }

                    /// <summary>
                    /// Null when the n record for this index is absent; an unlisted code gives
                    /// Unknown.
                    /// </summary>
                    public string DeviceType
                    {
                        get
                        {
                            var value = Get("n");
                            switch (value)
                            {
                                case null: return null;
                                case "T": return "TDR";
                                case "O": return "CCMH";
                                case "o": return "CCMV";
                                default: return "Unknown";
                            }
                        }
                    }
                    public bool IsConnected { get; }
                    public string BoardSerialNumber { get { return Get("p"); } }
                    public string FocusedSerialNumber { get { return Get("x"); } }
                    public string AssemblySerialNumber { get { return Get("a"); } }
                    public string SoftwareVersion { get { return Get("z"); } }

                    private string Get(string key)
                    {
                        return information.Get(key + index);
                    }
                }

                /// <summary>
                /// Built only when a T record exists, and reads the T and f records directly from
                /// Information.
                /// </summary>
                public sealed class TopDownReader
                {
                    private readonly Information information;

                    public TopDownReader(Information information)
                    {
                        this.information = information;
                    }

                    public string DeviceType
                    {
                        get
                        {
                            switch (information.Get("T"))
                            {
                                case "I1": return "T7 IR TDR";
                                case "I2": return "T8.2 IR TDR";
                                case "I3": return "T9 IR TDR";
                                case "I4": return "T12 IR TDR";
                                case "I": return "Unknown TDR Status";
                                case "N1": return "7 Standard TDR";
                                case "N2": return "8.2 Standard TDR";
                                case "N3": return "9 Standard TDR";
                                case "N4": return "12 Standard TDR";
                                case "N": return "Unknown TDR Status";
                                case "L0":
                                case "LO":
                                    return "Legacy TDR (height unknown)";
                                case "L": return "Unknown TDR Status";
                                case "U0": return "TDR preset: undefined height";
                                case "U": return "Unknown TDR Status";
                                case "??": return "TDR present: not ready yet";
                                case "?": return "Unknown TDR Status";
                                default: return "Unknown";
                            }
                        }
                    }
                    public string FPGAVersion { get { return information.Get("f"); } }
                }
            }

            /// <summary>
            /// SendAndWait sets this before writing. Process clears it after handing over one raw
            /// reply, and SendAndWait clears it on failure. A raw frame arriving while it is null
            /// is dropped.
            /// </summary>
            private ResultWaitHandle<byte[]> handleResult;
            /// <summary>
            /// ASCII is used both to decode identification replies and to find and decode label
            /// frames.
            /// </summary>
            private static Encoding encoding = Encoding.ASCII;

            /// <summary>
            /// The list order comes from EnumUtils.GetValues. ProcessDecoded picks the longest Id
            /// that prefixes the data; among equal Ids this order decides which label type wins.
            /// </summary>
            private static readonly List<LabelType> LabelTypes = EnumUtils.GetValues<LabelType>().ToList();

            /// <summary>
            /// SOH and EOT enclose a reply to a request, STX and ETX enclose each record inside
            /// that reply, and FRAME_END ends a scanned label frame.
            /// </summary>
            private const byte SOH = 0x01;
            private const byte STX = 0x02;
            private const byte ETX = 0x03;
            private const byte EOT = 0x04;
            private const string FRAME_END = "\r";

            // Requests
            private const byte COMMAND_IDENTIFICATION_REQUEST = 0x69;

            /// <summary>
            /// Passes every argument to the base class; leadingZeros is read later in
            /// ProcessDecoded.
            /// </summary>
            public Magellan1500(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, BaseClient client, long id, string name, int requestTimeout, bool leadingZeros)
                : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, leadingZeros)
            {
            }

            /// <summary>
            /// Blocks on the identification request, and the reply reaches it only through Process.
            /// Only four fields go into the summary, each skipped when blank. For example, ROM id
            /// X1 with revision 02 and serial 77 gives Application X1 Rev. 02; Serial No. 77 inside
            /// the parentheses.
            /// </summary>
            protected override void InitializeDeviceInformation()
            {
                var info = Information.Parse(SendAndWait(COMMAND_IDENTIFICATION_REQUEST));
                var values = new List<string>();
                if (!string.IsNullOrWhiteSpace(info.ApplicationRomId))
                {
                    var value = info.ApplicationRomId;
                    if (!string.IsNullOrWhiteSpace(info.ApplicationRevisionLevel))
                    {
                        // The revision is added only when an application ROM id is present; a
                        // revision on its own is not shown.
                        value += $" Rev. {info.ApplicationRevisionLevel}";
                    }
                    values.Add($"Application {value}");
                }
                if (!string.IsNullOrWhiteSpace(info.ModelNumber))
                {
                    values.Add($"Model No. {info.ModelNumber}");
                }
                if (!string.IsNullOrWhiteSpace(info.SerialNumber))
                {
                    values.Add($"Serial No. {info.SerialNumber}");
                }
                if (!string.IsNullOrWhiteSpace(info.BootloaderRomId))
                {
                    values.Add($"Bootloader {info.BootloaderRomId}");
                }
                // When none of the four fields is present, the text ends in empty parentheses.
                UpdateDeviceInformation($"Datalogic Magellan 1500i ({string.Join("; ", values)})");
            }

            /// <summary>
            /// Loops over every complete frame in the buffer. A frame whose end marker has not
            /// arrived yet stops the loop and stays buffered for the next call.
            /// </summary>
            protected override void Process()
            {
                try
                {
                    while (buffer.Count > 0)
                    {
                        // The first byte decides the kind of frame: SOH starts a raw reply, and
                        // anything else is label text.
                        var isRawData = buffer[0] == SOH;

                        int index;
                        int len;
                        string decoded = null;

                        if (isRawData)
                        {
                            // The frame length includes the EOT; for example, an EOT at index 9
                            // gives a 10-byte frame.
                            var indexEot = buffer.IndexOf(EOT);
                            if ((index = indexEot) == -1)
                            {
                                break;
                            }
                            len = indexEot + 1;
                        }
                        else
                        {
                            // The search also fills decoded, which ProcessDecoded later matches
                            // against label Ids. The frame length adds the length of the
                            // terminator.
                            if ((index = buffer.IndexOf(FRAME_END, encoding, out decoded)) == -1)
                            {
                                break;
                            }
                            len = index + FRAME_END.Length;
                        }

                        var frame = buffer.GetRange(0, len).ToArray();

                        if (logger.IsVerboseEnabled())
                        {
                            logger.Verbose("<< " + frame.ToHexString());
                        }

                        // The frame is removed before it is handled. If handling throws, the catch
                        // below ends the loop without parsing the failing frame again, and later
                        // frames wait for the next call.
                        buffer.RemoveRange(0, len);

                        if (isRawData)
                        {
                            // Drops the leading SOH and the trailing EOT, leaving the STX/ETX
                            // records that Information.Parse expects.
                            var content = frame.GetRange(1, frame.Length - 2);
                            handleResult?.Set(content);
                            // Only the first raw frame after a request is delivered; later raw
                            // frames find no handle and are discarded.
                            handleResult = null;
                        }
                        else
                        {
                            ProcessDecoded(decoded, frame);
                        }
                    }
                }
                catch (Exception ex)
                {
                    HandleException("Error processing message!", ex);
                }
            }

            /// <summary>
            /// Handles one label frame. The Id prefix is stripped; then a Code2D label in QR format
            /// is raised as a QR code, numeric text as a card number, and anything else is logged
            /// and still raised as a QR code. content is the raw frame and is used only for the
            /// warning log.
            /// </summary>
            private void ProcessDecoded(string decoded, byte[] content)
            {
                // The longest matching Id wins, so "FF" (EAN8) is not taken as "F" (EAN13). Several
                // label types share an Id: "A" resolves to Code32 before UPCA, and "P" to EAN128
                // before PDF417, which changes whether the Code2D branch is taken.
                var labelType = LabelTypes.Where(t => decoded.StartsWith(t.Id, StringComparison.Ordinal)).OrderByDescending(t => t.Id.Length).FirstOrDefault();
                // Text with no known prefix throws; Process catches the exception, and any
                // remaining frames wait for its next call.
                if (labelType == null)
                {
                    throw new Exception("Invalid label type!");
                }

                // Removing the prefix can leave empty text, for example a frame holding only F,
                // which then fails the numeric parse below.
                decoded = decoded.Remove(0, labelType.Id.Length);

                // A Code1D or postal label reaches OnQrcodeDetected only through the fallback
                // branch, when its text is not numeric.
                if (labelType.Type == CodeType.Code2D && decoded.IsQrcode(QrcodeFormat))
                {
                    OnQrcodeDetected(decoded);
                }
                else if (BigInteger.TryParse(decoded, out BigInteger value))
                {
                    // BigInteger accepts numbers of any length. With leadingZeros off, 00123
                    // becomes 123; with it on, the stripped text is passed on unchanged.
                    var cardNumber = leadingZeros ? decoded : value.ToString();
                    OnCardNumberDetected(cardNumber);
                }
                else
                {
                    // When verbose logging is on, Process has already logged the hex dump, so it
                    // is written here only otherwise.
                    if (!logger.IsVerboseEnabled())
                    {
                        logger.Warn("<< " + content.ToHexString());
                    }

                    logger.Warn("Unhandled barcode format!");
                    // Text that is neither a QR code nor a number still reaches listeners through
                    // the QR code event.
                    OnQrcodeDetected(decoded);
                }
            }

            /// <summary>
            /// Sends a one-byte command and waits, using the client's read timeout, for Process to
            /// hand over the next raw reply.
            /// </summary>
            private byte[] SendAndWait(byte command)
            {
                var request = new[] { command };
                if (logger.IsVerboseEnabled())
                {
                    logger.Verbose(">> " + request.ToHexString());
                }
                var handle = new ResultWaitHandle<byte[]>();
                try
                {
                    // The handle is published before the write, so a reply that arrives at once
                    // still finds it.
                    handleResult = handle;
                    client.Write(request);
                    return handle.WaitForResult(client.ReadTimeout);
                }
                catch
                {
                    // On failure the handle is cleared so that a late reply is not delivered to an
                    // abandoned wait; the exception is then rethrown to the caller.
                    handleResult = null;
                    throw;
                }
            }
        }
    }
}
