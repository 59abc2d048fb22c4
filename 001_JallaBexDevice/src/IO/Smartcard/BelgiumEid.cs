/*
 * Reads a Belgian eID card's identity and address files and fills a document identification event
 * with them. A card is accepted when its ATR exactly matches one of the listed byte sequences.
 * PrepareDto sends a proprietary command to get a card information block. For each file it then
 * selects the file by absolute path, reads it in chunks through ReadFile, TLV-decodes it and wraps
 * the objects in a BelpicFile subclass whose properties decode single tags on demand. A failing
 * field is logged and left null, while a failing file adds an error code and the next file is
 * still tried.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Support;
using Object = JallaBex.Support.TLV.Object;
using static JallaBex.Device.IO.Smartcard.Smartcard;
namespace JallaBex.Device.IO.Smartcard
{
	public class BelgiumEid : ISO7816, IEid
	{
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(BelgiumEid));

		// ATR
		private static readonly List<byte[]> SUPPORTED_ATRS = new List<byte[]>
	{
			new byte[]{
				0x3b, 0x98, 0x13, 0x40, 0x0a, 0xa5, 0x03, 0x01, 0x01, 0x01, 0xad, 0x13, 0x11
			},
			new byte[]{
				0x3B, 0x98, 0x94, 0x40, 0x0A, 0xA5, 0x03, 0x01, 0x01, 0x01, 0xAD, 0x13, 0x10
			},
			new byte[]{
				0x3B, 0x98, 0x94, 0x40, 0xFF, 0xA5, 0x03, 0x01, 0x01, 0x01, 0xAD, 0x13, 0x10
			},
			new byte[]{ 0x3B, 0x7F, 0x96, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x85, 0x04, 0x01, 0x20, 0x12, 0x0F, 0xFF, 0x82, 0x90, 0x00 }
		};

		// Paths
		private static readonly byte[] DF_BELPIC = CreatePath(MF, 0xDF00);
		/// <summary>
		/// Parent path of the identity files below; every EF constant in this group is built by
		/// CreatePath from it.
		/// </summary>
		private static readonly byte[] DF_ID = CreatePath(MF, 0xDF01);

		// Identity 
		private static readonly byte[] EF_ID = CreatePath(DF_ID, 0x4031);
		private static readonly byte[] EF_ID_SGN = CreatePath(DF_ID, 0x4032);
		private static readonly byte[] EF_ADDRESS = CreatePath(DF_ID, 0x4033);
		private static readonly byte[] EF_ADDRESS_SGN = CreatePath(DF_ID, 0x4034);
		private static readonly byte[] EF_PHOTO = CreatePath(DF_ID, 0x4035);

		// Date formats for birth date
		private static readonly DateTimeFormatInfo DATE_FORMAT_FRENCH = DateTimeFormatBuilder.Of(new CultureInfo("fr"))
			.WithMonthNames(new[] { "JAN", "FEV", "MARS", "AVR", "MAI", "JUIN", "JUIL", "AOUT", "SEPT", "OCT", "NOV", "DEC", "" })
			.Get();

		/// <summary>
		/// Like the French format, this replaces the full month names matched by the 'dd MMMM yyyy'
		/// pattern in BirthDate; the trailing empty string fills the thirteenth slot that .NET
		/// month name arrays require.
		/// </summary>
		private static readonly DateTimeFormatInfo DATE_FORMAT_DUTCH = DateTimeFormatBuilder.Of(new CultureInfo("nl"))
			.WithMonthNames(new[] { "JAN", "FEB", "MAAR", "APR", "MEI", "JUN", "JUL", "AUG", "SEP", "OKT", "NOV", "DEC", "" })
			.Get();

		/// <summary>
		/// Unlike the other two formats, this replaces the abbreviated month names, because the
		/// German birth date is parsed with the 'dd.MMM.yyyy' pattern.
		/// </summary>
		private static readonly DateTimeFormatInfo DATE_FORMAT_GERMAN = DateTimeFormatBuilder.Of(new CultureInfo("de"))
			.WithAbbreviatedMonthNames(new[] { "JAN", "FEB", "MÄR", "APR", "MAI", "JUN", "JUL", "AUG", "SEP", "OKT", "NOV", "DEZ", "" })
			.Get();

		private const ushort ERROR_NO_PRECICE_DIAGNOSTIC = 0x6400;

		/**
		 * Card Information
		 */
		private class CardInformation
		{

			private readonly byte[] data;

			public CardInformation(byte[] data)
			{
				// Exactly 28 bytes are required, the same as the Le of the card information
				// command, because the getters below index up to byte 27 without further checks.
				if (data.Length != 28)
				{
					throw new ArgumentException("Invalid data!");
				}
				this.data = data;
			}

			/// <summary>
			/// Bytes 0 to 15. Every property after it is one byte from offset 16 on, except
			/// GlobalOSVersion.
			/// </summary>
			public byte[] SerialNumber { get => data.GetRange(0, 16); }

			public byte ComponentCode { get => data[16]; }

			public byte OSNumber { get => data[17]; }

			public byte OSVersion { get => data[18]; }

			public byte SoftmarkNumber { get => data[19]; }

			public byte SoftmarkVersion { get => data[20]; }

			/// <summary>
			/// PrepareDto passes this byte to the BelpicFile constructors as the file structure
			/// version, so only 0x17 and 0x18 let the files be parsed.
			/// </summary>
			public byte AppletVersion { get => data[21]; }

			/// <summary>
			/// Bytes 22 and 23 are read most significant first; for example 0x01, 0x07 gives
			/// 0x0107.
			/// </summary>
			public ushort GlobalOSVersion { get => BigEndianConverter.ToUInt16(data, 22); }

			public byte AppletInterfaceVersion { get => data[24]; }

			public byte PKCS1Support { get => data[25]; }

			public byte KeyExchangeVersion { get => data[26]; }

			public byte AppletLifecycle { get => data[27]; }

		}

		/**
		 * Belpic File
		 */
		private abstract class BelpicFile
		{
			protected static readonly System.Version VERSION_17 = new System.Version("1.7");
			protected static readonly System.Version VERSION_18 = new System.Version("1.8");

			protected readonly Object[] data;
			protected readonly System.Version version;

			/// <summary>
			/// Maps the raw version byte to a Version, for example 0x18 to 1.8, so properties can
			/// compare versions with &gt;= and ==. Any other byte throws before a file object
			/// exists, and PrepareDto catches that per file.
			/// </summary>
			protected BelpicFile(Object[] data, byte version)
			{
				this.data = data;
				switch (version)
				{
					case 0x17:
						this.version = VERSION_17;
						break;
					case 0x18:
						this.version = VERSION_18;
						break;
					default:
						throw new ArgumentException("Version not supported!");
				}
			}

			public byte[] FileStructureVersion { get => GetBytes(0x00); }

			/// <summary>
			/// Returns the first object whose type equals the tag, or null when the tag is missing;
			/// later objects with the same tag are ignored.
			/// </summary>
			protected Object GetObject(byte tag)
			{
				return data.FirstOrDefault(x => x.Type.Value == tag);
			}

			protected string GetString(byte tag, Encoding encoding)
			{
				Object o = GetObject(tag);
				if (o != null)
				{
					return encoding.GetString(o.Data);
				}
				return null;
			}

			protected byte[] GetBytes(byte tag)
			{
				Object o = GetObject(tag);
				if (o != null)
				{
					return o.Data;
				}
				return null;
			}

			/// <summary>
			/// Single throws unless the value is exactly one byte, and any nonzero byte gives true.
			/// </summary>
			protected bool? GetBoolean(byte tag)
			{
				Object o = GetObject(tag);
				if (o != null)
				{
					return Convert.ToBoolean(o.Data.Single());
				}
				return null;
			}

		}

		/**
		 * Address File
		 */
		private class AddressFile : BelpicFile
		{
			public AddressFile(Object[] data, byte version) : base(data, version) { }

			/// <summary>
			/// The street is decoded as UTF-8, while zip code and municipality use ASCII. Each of
			/// these getters throws instead of returning null when its tag is missing.
			/// </summary>
			public string StreetAndNumber { get => GetString(0x01, Encoding.UTF8) ?? throw new InvalidOperationException("Property 'StreetAndNumber' must not be null!"); }

			public string ZipCode { get => GetString(0x02, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'ZipCode' must not be null!"); }

			public string Municipality { get => GetString(0x03, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'Municipality' must not be null!"); }

		}

		/**
		 * ID File
		 */
		private class IdFile : BelpicFile
		{

			public IdFile(Object[] data, byte version) : base(data, version)
			{

			}

			public string CardNumber { get => GetString(0x01, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'CardNumber' must not be null!"); }

			public byte[] ChipNumber { get => GetBytes(0x02) ?? throw new InvalidOperationException("Property 'ChipNumber' must not be null!"); }

			/// <summary>
			/// Expects day.month.year text; for example '15.03.2020' gives 15 March 2020, and any
			/// other shape makes ParseExact throw FormatException.
			/// </summary>
			public DateTime CardValidFrom { get => DateTime.ParseExact(GetString(0x03, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'CardValidFrom' must not be null!"), "dd.MM.yyyy", CultureInfo.InvariantCulture); }

			public DateTime CardValidUntil { get => DateTime.ParseExact(GetString(0x04, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'CardValidUntil' must not be null!"), "dd.MM.yyyy", CultureInfo.InvariantCulture); }

			public string CardDeliveryMunicipality { get => GetString(0x05, Encoding.UTF8) ?? throw new InvalidOperationException("Property 'CardDeliveryMunicipality' must not be null!"); }

			public string NationalNumber { get => GetString(0x06, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'NationalNumber' must not be null!"); }

			public string LastName { get => GetString(0x07, Encoding.UTF8) ?? throw new InvalidOperationException("Property 'LastName' must not be null!"); }

			/// <summary>
			/// Unlike most properties here, a missing tag does not throw. With first name 'X' and
			/// tag 0x09 'Y' the result is 'X Y.', and an empty tag 0x09 gives just 'X'.
			/// </summary>
			public string FirstName { 
				get
				{
					var firstName = GetString(0x08, Encoding.UTF8);
					var middleName = GetString(0x09, Encoding.UTF8);
					return string.IsNullOrEmpty(middleName) ? firstName : firstName + " " + middleName + ".";
				} 
			}

			public string Nationality { get => GetString(0x0A, Encoding.UTF8) ?? throw new InvalidOperationException("Property 'Nationality' must not be null!"); }

			public string BirthLocation { get => GetString(0x0B, Encoding.UTF8) ?? throw new InvalidOperationException("Property 'BirthLocation' must not be null!"); }

			/// <summary>
			/// Tries three forms in order and returns the first that parses. French and Dutch use
			/// full month names separated by spaces, such as '01 MARS 1980' or '01 MAAR 1980';
			/// German is dotted with abbreviated names, such as '01.MÄR.1980'. If none fits, a
			/// FormatException carrying the raw value is thrown.
			/// </summary>
			public DateTime BirthDate { 
				get
				{
					var value = GetString(0x0C, Encoding.UTF8) ?? throw new InvalidOperationException("Property 'BirthDate' must not be null!");
					
					if (DateTime.TryParseExact(value, "dd MMMM yyyy", DATE_FORMAT_FRENCH, DateTimeStyles.None, out DateTime date))
					{
						return date;
					}
					if (DateTime.TryParseExact(value, "dd MMMM yyyy", DATE_FORMAT_DUTCH, DateTimeStyles.None, out date))
					{
						return date;
					}
					if (DateTime.TryParseExact(value, "dd.MMM.yyyy", DATE_FORMAT_GERMAN, DateTimeStyles.None, out date))
					{
						return date;
					}
					throw new FormatException("Invalid format for property 'BirthDate'! (value=" + value + ")");
				} 
			}

			/// <summary>
			/// 'M' maps to male and 'F', 'V' or 'W' to female; any other code, including an empty
			/// string, throws.
			/// </summary>
			public Gender Sex { 
				get
				{
					var value = GetString(0x0D, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'Sex' must not be null!");
					switch(value)
					{
						case "M":
							return Gender.Male;
						case "F":
						case "V":
						case "W":
							return Gender.Female;
						default:
							throw new InvalidOperationException("Value '" + value + "' not supported for 'Sex'!");
					}
				}
			}
			/// <summary>
			/// Optional field that returns null when absent, unlike the required properties around
			/// it.
			/// </summary>
			public string NobleCondition { get => GetString(0x0E, Encoding.UTF8); }

			/// <summary>
			/// GetDocumentType maps the numeric text to a label and throws for unlisted codes such
			/// as '2'.
			/// </summary>
			public string DocumentType {
				get
				{
					var value = GetString(0x0F, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'DocumentType' must not be null!");
					return GetDocumentType(value);
				}
			}
			/// <summary>
			/// No mapping is done here: the code becomes a message key, so '1' gives
			/// 'belgium.eid.special.status.1'.
			/// </summary>
			public MessageCodeDto SpecialStatus {
				get
				{
					var value = GetString(0x10, Encoding.ASCII) ?? throw new InvalidOperationException("Property 'SpecialStatus' must not be null!");
					return GetSpecialStatus(value);
				}
			}

			public byte[] Photo { get => GetBytes(0x11) ?? throw new InvalidOperationException("Property 'Photo' must not be null!"); }

			/// <summary>
			/// The text is parsed as an integer, so '01' gives true and '00' gives false;
			/// non-numeric text throws from int.Parse.
			/// </summary>
			public bool? Duplicate
			{
				get
				{
					var value = GetString(0x12, Encoding.ASCII);
					return string.IsNullOrEmpty(value) ? (bool?)null : Convert.ToBoolean(int.Parse(value));
				}
			}

			public string SpecialOrganisation
			{
				get
				{
					var value = GetString(0x13, Encoding.ASCII);
					return string.IsNullOrEmpty(value) ? null : GetSpecialOrganisation(value);
				}
			}

			public bool? MemberOfFamily { get => GetBoolean(0x14); }

			/// <summary>
			/// Tag 0x15 is shared with CountryOfProtection. Its value must split on '-' into
			/// exactly two parts, date then country; '01.02.2010-FR' gives 1 February 2010 here and
			/// region FR below.
			/// </summary>
			public DateTime? DateOfProtection
			{
				get
				{
					var value = GetString(0x15, Encoding.ASCII);
					if (string.IsNullOrEmpty(value))
					{
						return null;
					}
					var splitted = value.Split('-');
					if (splitted.Length != 2)
					{
						throw new FormatException("Invalid format for property 'DateOfProtection'! (value=" + value + ")");
					}
					return DateTime.ParseExact(splitted[0], "dd.MM.yyyy", CultureInfo.InvariantCulture);
				}
			}

			public RegionInfo CountryOfProtection
			{
				get
				{
					var value = GetString(0x15, Encoding.ASCII);
					if (string.IsNullOrEmpty(value))
					{
						return null;
					}
					var splitted = value.Split('-');
					if (splitted.Length != 2)
					{
						throw new FormatException("Invalid format for property 'CountryOfProtection'! (value=" + value + ")");
					}
					// RegionInfo throws ArgumentException for a country code .NET does not
					// recognize.
					return new RegionInfo(splitted[1]);
				}
			}

			public string VATNumber { get => GetString(0x17, Encoding.ASCII); }

			public string RegionalFileNumber { get => GetString(0x19, Encoding.ASCII); }

			/// <summary>
			/// Only version 1.8 files are read for this tag; for version 1.7 the getter throws
			/// NotSupportedException rather than returning null.
			/// </summary>
			public byte[] HashPublicKey
			{
				get
				{
					if (version >= VERSION_18)
					{
						return GetBytes(0x1A) ?? throw new InvalidOperationException("Property 'HashPublicKey' must not be null!");
					}
					throw new NotSupportedException(string.Format("Property '{0}' not supported in given version '{1}'!", "HashPublicKey", version));
				}
			}

			/// <summary>
			/// Collects up to five mentions: tag 0x16 for any version, and tags 0x1B to 0x1E only
			/// from version 1.8. Objects whose Length is not above 1 are skipped, and only the
			/// first byte of each value is used as the key. An empty result is returned as null,
			/// not as an empty list.
			/// </summary>
			public List<MessageCodeDto> Mentions
			{
				get
				{
					List<MessageCodeDto> mentions = new List<MessageCodeDto>();
					Encoding encoding = Encoding.ASCII;

					Object o = GetObject(0x16);
					if (o != null && o.Length > 1)
					{
						mentions.Add(GetMention(encoding.GetString(o.Data, 0, 1)));
					}
					if (version >= VERSION_18)
					{
						o = GetObject(0x1B);
						if (o != null && o.Length > 1)
						{
							mentions.Add(GetMention(encoding.GetString(o.Data, 0, 1)));
						}
						o = GetObject(0x1C);
						if (o != null && o.Length > 1)
						{
							mentions.Add(GetMention(encoding.GetString(o.Data, 0, 1)));
						}
						o = GetObject(0x1D);
						if (o != null && o.Length > 1)
						{
							mentions.Add(GetMention(encoding.GetString(o.Data, 0, 1)));
						}
						o = GetObject(0x1E);
						if (o != null && o.Length > 1)
						{
							mentions.Add(GetMention(encoding.GetString(o.Data, 0, 1)));
						}
					}
					return mentions.Count == 0 ? null : mentions;
				}
			}

			/// <summary>
			/// Version 1.7 throws, while a missing tag in version 1.8 gives null.
			/// </summary>
			public DateTime? DateOfRegistration
			{
				get
				{
					if (version == VERSION_17)
					{
						throw new NotSupportedException(string.Format("Property '{0}' not supported in given version '{1}'!", "DateOfRegistration", version));
					}
					var value = GetString(0x1F, Encoding.ASCII);
					return value == null ? (DateTime?)null : DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
				}
			}

			private static MessageCodeDto GetMention(string key)
			{
				return new MessageCodeDto("belgium.eid.mentions." + key);
			}

			/// <summary>
			/// Codes are compared as text, so '01' does not match '1' and throws like any unlisted
			/// code.
			/// </summary>
			private static String GetDocumentType(string key)
			{
				switch (key)
				{
					case "1":
						return "eID";
					case "6":
						return "Kids ID";
					case "7":
						return "Bootstrap card";
					case "8":
						return "\"Habilitation/machtigings\" card";
					case "11":
						return "A-card";
					case "12":
						return "B-card";
					case "13":
						return "C-card";
					case "14":
						return "D-card";
					case "15":
						return "E-card";
					case "16":
						return "E+-card";
					case "17":
						return "F-card";
					case "18":
						return "F+-card";
					case "19":
						return "H-card";
					case "20":
						return "I-card";
					case "21":
						return "J-card";
					case "22":
						return "M-card";
					case "23":
						return "N-card";
					case "27":
						return "K-card";
					case "28":
						return "L-card";
					case "31":
						return "EU-card";
					case "32":
						return "EU+-card";
					case "33":
						return "A-card (Council Regulation (EC) 1030/2002)";
					case "34":
						return "B-card (Council Regulation (EC) 1030/2002)";
					case "35":
						return "F-card (Council Regulation (EC) 1030/2002)";
					case "36":
						return "F+-card (Council Regulation (EC) 1030/2002)";
					default:
						throw new ArgumentException("Unsupported type: " + key);
				}
			}

			private static MessageCodeDto GetSpecialStatus(string key)
			{
				return new MessageCodeDto("belgium.eid.special.status." + key);
			}

			/// <summary>
			/// Code '3' and any code above '5' are not listed and throw ArgumentException.
			/// </summary>
			private static String GetSpecialOrganisation(string key)
			{
				switch (key)
				{
					case "1":
						return "SHAPE";
					case "2":
						return "NATO";
					case "4":
						return "European Blue Card";
					case "5":
						return "Researcher";
					default:
						throw new ArgumentException("Unsupported special organisation: " + key);
				}
			}

		}

		public BelgiumEid(ISmartcardReader reader) : base(reader)
		{

		}

		/// <summary>
		/// Needs an exact byte-for-byte match, including length, with one of the listed ATRs;
		/// ISO7816.CreateInstance calls this to pick the implementation for a card.
		/// </summary>
		public override bool IsSupported(byte[] atr)
		{
			return SUPPORTED_ATRS.Any(x => x.SequenceEqual(atr));
		}

		/// <summary>
		/// Only marks the event handled; the card is not read here, since reading happens in
		/// PrepareDto.
		/// </summary>
		public override void OnCardDetected(HandledEventArgs e)
		{
			e.Handled = true;
		}

		public void PrepareDto(SmartcardDocumentIdentificationEventDto eventDto)
		{
			CardInformation cardInformation;

			try
			{
				// The card information is read first because its applet version decides how both
				// files are parsed; if it fails, the method records one error and returns before
				// touching any file.
				cardInformation = GetCardInformation();
			}
			catch (Exception ex)
			{
				logger.Error("Error reading applet information!", ex);
				eventDto.AddError("error.message.device.read.eid.failed");
				return;
			}

			try
			{
				// The file must be selected before ReadFile, which reads from the current EF and
				// throws when none is selected.
				SelectFile(EF_ID);
				Object[] child = TLV.Decode(ReadFile());

				IdFile idFile = new IdFile(child, cardInformation.AppletVersion);
				// The country is set before any field is read, so it stays set even if later
				// properties fail.
				eventDto.Document.CountryCode = new RegionInfo("BE");
				// Each property is read through Try.Catch, so a bad field is logged as a warning
				// and set to null while the others still fill in. An exception outside these
				// wrappers, such as an unsupported version, skips the remaining ID fields.
				eventDto.Document.NationalNumber = Try.Catch<Exception, string>(() => idFile.NationalNumber, (ex) => logger.Warn("Error reading national number!", ex), null);
				eventDto.Document.ValidFrom = Try.Catch<Exception, DateTime?>(() => idFile.CardValidFrom, (ex) => logger.Warn("Error reading card validity beginning date!", ex), null);
				eventDto.Document.ValidUntil = Try.Catch<Exception, DateTime?>(() => idFile.CardValidUntil, (ex) => logger.Warn("Error reading card validity ending date!", ex), null);
				eventDto.FirstName = Try.Catch<Exception, string>(() => idFile.FirstName, (ex) => logger.Warn("Error reading first two given names!", ex), null);
				eventDto.LastName = Try.Catch<Exception, string>(() => idFile.LastName, (ex) => logger.Warn("Error reading last name!", ex), null);
				eventDto.DateOfBirth = Try.Catch<Exception, DateTime?>(() => idFile.BirthDate, (ex) => logger.Warn("Error reading birth date!", ex), null);
				eventDto.Gender = Try.Catch<Exception, Gender?>(() => idFile.Sex, (ex) => logger.Warn("Error reading gender!", ex), null);
			}
			catch (Exception ex)
			{
				logger.Error("Error reading ID data!", ex);
				eventDto.AddError("error.message.device.read.eid.failed");
			}

			try
			{
				// The address file is tried even when the ID block failed; a failure here adds the
				// same error code a second time.
				SelectFile(EF_ADDRESS);
				Object[] child = TLV.Decode(ReadFile());

				AddressFile addressFile = new AddressFile(child, cardInformation.AppletVersion);
				eventDto.Street = Try.Catch<Exception, string>(() => addressFile.StreetAndNumber, (ex) => logger.Warn("Error reading street number!", ex), null);
				eventDto.Zip = Try.Catch<Exception, string>(() => addressFile.ZipCode, (ex) => logger.Warn("Error reading address!", ex), null);
				eventDto.City = Try.Catch<Exception, string>(() => addressFile.Municipality, (ex) => logger.Warn("Error reading municipality!", ex), null);
			}
			catch (Exception ex)
			{
				logger.Error("Error reading address data!", ex);
				eventDto.AddError("error.message.device.read.eid.failed");
			}
		}

		/// <summary>
		/// The last two response bytes are the status word. On success the remaining bytes form the
		/// card information, and anything but 28 of them makes CardInformation throw.
		/// </summary>
		private CardInformation GetCardInformation()
		{
			byte[] data = reader.Send(CreateGetCardInformationCommand());

			if (BigEndianConverter.ToUInt16(data, data.Length - 2) != SCARD_SUCCESS)
			{
				throw new Exception("Error reading card data!");
			}
			return new CardInformation(data.GetRange(0, data.Length - 2).ToArray());
		}

		/// <summary>
		/// Reads the selected file in chunks, starting at offset 0 with Le 0xFF. For example, with
		/// a 300-byte file, 255 bytes are read at offset 0; the next read returns 0x6C 0x2D, so Le
		/// becomes 45, the remaining 45 bytes are read at offset 255, and the loop stops.
		/// </summary>
		private byte[] ReadFile()
		{
			ushort offset = 0;
			byte le = 0xFF;

			MemoryStream stream = new MemoryStream();
			bool done = false;
			do
			{
				byte[] buffer = ReadBinary(offset, le);
				// Wrong length
				if (buffer[buffer.Length - 2] == 0x6C)
				{
					// The card reported the correct length in the last byte, so the loop retries
					// the same offset with that Le.
					le = buffer[buffer.Length - 1];
				}
				// Wrong parameters P1-P2
				else if (buffer[buffer.Length - 2] == 0x6B)
				{
					// The offset is past the end of the file, which ends the read with what has
					// been collected so far.
					done = true;
				}
				else
				{
					ushort sw = BigEndianConverter.ToUInt16(buffer, buffer.Length - 2);

					// No error
					if (sw == SCARD_SUCCESS)
					{
						stream.Write(buffer, 0, buffer.Length - 2);

						// Only a corrected Le from a 0x6C reply can fall in this range, because Le
						// is reset to 0xFF after each chunk. A file that ends exactly on a
						// 255-byte boundary instead ends when the next read returns 0x6B.
						if (le > 0x00 && le < 0xFF)
						{
							done = true;
						}
						// The checked conversion makes an offset above 65535 throw
						// OverflowException instead of wrapping around to 0.
						offset = checked((ushort)(offset + (buffer.Length - 2)));
						le = 0xFF;
					}
					// Command not allowed, no current EF
					else if (sw == 0x6986)
					{
						throw new InvalidOperationException("Command not allowed! No current EF.");
					}
					else
					{
						throw new Exception("Error reading binary!");
					}
				}
			}
			while (!done);

			return stream.ToArray();
		}

		/// <summary>
		/// Overload that builds an absolute-path selection command from the path constants above.
		/// </summary>
		private void SelectFile(byte[] path)
		{
			base.SelectFile(SelectFileCommand.Builder.ByAbsolutePath(path).Build());
		}

		private ApduCommand CreateGetCardInformationCommand()
		{
			// This code uses class 0x80 with instruction 0xE4 to fetch the card information block,
			// and Le 28 is the length CardInformation requires.
			return new ApduCommand(CLA: 0x80, INS: 0xE4, P1: 0x00, P2: 0x00, Le: 28);
		}

	}
}
