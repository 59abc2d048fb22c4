/*
 * Parses the three-character symbology identifier at the start of scanned barcode data into a
 * typed, read-only object. TryParse checks the leading flag character, then switches on the second
 * character to pick one sealed subclass of CodeIdentifier. That subclass's constructor decodes the
 * third (modifier) character into symbology-specific properties. A constructor that does not
 * recognise its modifier throws through InvalidModifier, and TryParse turns that into a false
 * return with a null identifier, as it does for an unknown code character or short input. The
 * shared enums at the end describe check-character handling, FNC1 position and the 1D/2D/other
 * category.
 */
using System;

namespace JallaBex.Device.IO.Barcodes
{
    public static class Aim
    {
        /// <summary>
        /// Every identifier begins with this character: TryParse rejects data whose first character
        /// differs, and Value puts it back in front of Code and Modifier.
        /// </summary>
        public const char FLAG_CHARACTER = ']';

        /// <summary>
        /// Reads only data[0], data[1] and data[2]; anything after the third character, such as the
        /// barcode payload itself, is ignored and not returned. Example: "]C1ABC" yields a Code128
        /// with Fnc1Position First; "]C3" fails because Code128 has no '3' modifier; "]Z0" fails
        /// because no case matches 'Z'.
        /// </summary>
        public static bool TryParse(string data, out CodeIdentifier identifier)
        {
            // The AIM identifier has a length of 3 characters:
            // - 1st character: a leading FLAG_CHARACTER
            // - 2nd character: a CODE_CHARACTER whose value depends on the code type
            // - 3rd character: the MODIFIER!
            if (string.IsNullOrEmpty(data) || data.Length < 3 || data[0] != FLAG_CHARACTER)
            {
                // IsNullOrEmpty is tested before Length, so null input ends here with false
                // instead of throwing. Input shorter than three characters, or not starting with
                // the flag, also ends here.
                identifier = null;
                return false;
            }
            // The comparison against the code characters is case-sensitive: DataMatrix,
            // Gs1Databar, GridMatrix, Ocr and Aztec use lower-case letters, so for example "]D1"
            // matches nothing and returns false.
            char code = data[1];
            char modifier = data[2];

            // Each constructor reached from the switch, except NonStandard's, throws
            // InvalidOperationException for a modifier it does not accept. The empty catch turns
            // that into the false result below instead of letting it reach the caller.
            try
            {
                // Each case both assigns and returns, so a match never reaches the null assignment
                // after the try block. The CODE_CHARACTER constants must stay distinct, because
                // duplicate case labels do not compile.
                switch (code)
                {
                    case Code39.CODE_CHARACTER: identifier = new Code39(modifier); return true;
                    case Telepen.CODE_CHARACTER: identifier = new Telepen(modifier); return true;
                    case Code128.CODE_CHARACTER: identifier = new Code128(modifier); return true;
                    case EanUpc.CODE_CHARACTER: identifier = new EanUpc(modifier); return true;
                    case Codabar.CODE_CHARACTER: identifier = new Codabar(modifier); return true;
                    case Code93.CODE_CHARACTER: identifier = new Code93(modifier); return true;
                    case Code11.CODE_CHARACTER: identifier = new Code11(modifier); return true;
                    case Interleaved2of5.CODE_CHARACTER: identifier = new Interleaved2of5(modifier); return true;
                    case DotCode.CODE_CHARACTER: identifier = new DotCode(modifier); return true;
                    case Code16K.CODE_CHARACTER: identifier = new Code16K(modifier); return true;
                    case Pdf417.CODE_CHARACTER: identifier = new Pdf417(modifier); return true;
                    case MsiPlessey.CODE_CHARACTER: identifier = new MsiPlessey(modifier); return true;
                    case Codablock.CODE_CHARACTER: identifier = new Codablock(modifier); return true;
                    case Plessey.CODE_CHARACTER: identifier = new Plessey(modifier); return true;
                    case QrCode.CODE_CHARACTER: identifier = new QrCode(modifier); return true;
                    case Iata2of5.CODE_CHARACTER: identifier = new Iata2of5(modifier); return true;
                    case Industrial2of5.CODE_CHARACTER: identifier = new Industrial2of5(modifier); return true;
                    case Code49.CODE_CHARACTER: identifier = new Code49(modifier); return true;
                    case Maxicode.CODE_CHARACTER: identifier = new Maxicode(modifier); return true;
                    // NonStandard accepts any modifier, so "]X" followed by any third character
                    // always parses successfully.
                    case NonStandard.CODE_CHARACTER: identifier = new NonStandard(modifier); return true;
                    case DataMatrix.CODE_CHARACTER: identifier = new DataMatrix(modifier); return true;
                    case Gs1Databar.CODE_CHARACTER: identifier = new Gs1Databar(modifier); return true;
                    case GridMatrix.CODE_CHARACTER: identifier = new GridMatrix(modifier); return true;
                    case Ocr.CODE_CHARACTER: identifier = new Ocr(modifier); return true;
                    case Aztec.CODE_CHARACTER: identifier = new Aztec(modifier); return true;
                }
            }
            catch
            {
            }
            // Reached when the code character matched no case or the chosen constructor rejected
            // the modifier.
            identifier = null;
            return false;
        }

        /// <summary>
        /// Stores only the three raw parts of the identifier. Subclasses add get-only properties
        /// decoded from the modifier inside their constructors, so an instance does not change
        /// after it is built.
        /// </summary>
        public abstract class CodeIdentifier
        {
            /// <summary>
            /// Called only from subclass constructors, each passing its own CODE_CHARACTER and
            /// CodeType. It runs before the subclass switch, so a rejected modifier throws from an
            /// object that is never handed out.
            /// </summary>
            protected CodeIdentifier(char code, char modifier, CodeType type)
            {
                this.Code = code;
                // The modifier is kept as a one-character string so Value can concatenate it
                // directly. Value is therefore always exactly three characters and Length is
                // always 3.
                this.Modifier = modifier.ToString();
                this.Type = type;
            }

            /// <summary>
            /// 1-character ID indicating the code type.
            /// </summary>
            public char Code { get; }

            /// <summary>
            /// Length in number of characters, i.e. the length of <see cref="Value"/>.
            /// </summary>
            public int Length => this.Value.Length;

            /// <summary>
            /// 1-character ID indicating the options selected for the symbology.
            /// </summary>
            public string Modifier { get; }

            /// <summary>
            /// Type of code that is associated with this identifier.
            /// </summary>
            public CodeType Type { get; }

            /// <summary>
            /// Converted value, from the data, taking into account the control
            /// characters Code and Modifier and prefixed with FLAG_CHARACTER.
            /// </summary>
            public string Value => FLAG_CHARACTER + Code.ToString() + Modifier;

            /// <summary>
            /// Converted value, from the data, taking into account the control
            /// characters Code and Modifier and prefixed with FLAG_CHARACTER.
            /// </summary>
            public override string ToString()
            {
                // Same text as Value, for example "]Q1" for a QR Code with modifier '1'.
                return this.Value;
            }

            /// <summary>
            /// Builds the exception without throwing it, so subclass constructors write "throw
            /// InvalidModifier(modifier)" in their default branches.
            /// </summary>
            protected InvalidOperationException InvalidModifier(char modifier)
            {
                // GetType() returns the runtime subclass, so the message names the concrete
                // symbology, for example "Invalid modifier '3' for Code128!".
                return new InvalidOperationException($"Invalid modifier '{modifier}' for {this.GetType().Name}!");
            }
        }

        #region Code 1D symbologies

        /// <summary>
        /// The modifier encodes two independent settings. '0', '1' and '3' choose the
        /// check-character handling, and the values four higher ('4', '5', '7') add full ASCII
        /// conversion on top; '2' and '6' are rejected.
        /// </summary>
        public sealed class Code39 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'A';

            internal Code39(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // Example: '5' gives ValidatedAndTransmitted, the same handling as '1', with
                // IsFullAsciiConversionPerformed true.
                switch (modifier)
                {
                    case '0':
                        this.CheckCharacterHandling = CheckCharacterHandling.NotProcessed;
                        this.IsFullAsciiConversionPerformed = false;
                        break;
                    case '1':
                        this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted;
                        this.IsFullAsciiConversionPerformed = false;
                        break;
                    case '3':
                        this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndStripped;
                        this.IsFullAsciiConversionPerformed = false;
                        break;
                    case '4':
                        this.CheckCharacterHandling = CheckCharacterHandling.NotProcessed;
                        this.IsFullAsciiConversionPerformed = true;
                        break;
                    case '5':
                        this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted;
                        this.IsFullAsciiConversionPerformed = true;
                        break;
                    case '7':
                        this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndStripped;
                        this.IsFullAsciiConversionPerformed = true;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public CheckCharacterHandling CheckCharacterHandling { get; }

            /// <summary>
            /// True only for modifiers '4', '5' and '7'.
            /// </summary>
            public bool IsFullAsciiConversionPerformed { get; }
        }

        public sealed class Telepen : CodeIdentifier
        {
            public enum Encoding
            {
                ASCIIOnly,
                ASCIIFirst, // ASCII encoded first, data may contain "numeric" characters!
                ASCIISecond, // NUMERIC encoded first, data may contain non-"numeric" ASCII characters!
                NumericOnly // Even NULL terminator, an atypical 00h NUL character within the message, is not processed.
            }

            public const char CODE_CHARACTER = 'B';

            /// <summary>
            /// The enum order differs from the modifier order: '1' maps to NumericOnly while
            /// ASCIISecond is '2' and ASCIIFirst is '4'.
            /// </summary>
            internal Telepen(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                switch (modifier)
                {
                    case '0': this.CodeEncoding = Encoding.ASCIIOnly; break;
                    case '1': this.CodeEncoding = Encoding.NumericOnly; break;
                    case '2': this.CodeEncoding = Encoding.ASCIISecond; break;
                    case '4': this.CodeEncoding = Encoding.ASCIIFirst; break;
                    // '3' and every character other than '0', '1', '2' and '4' are rejected.
                    default: throw InvalidModifier(modifier);
                }
            }

            public Encoding CodeEncoding { get; }
        }

        public sealed class Code128 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'C';

            internal Code128(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // '4' marks ISBT concatenation and leaves FNC1 at None. '3' and any other
                // character make the constructor throw, so TryParse returns false.
                switch (modifier)
                {
                    case '0':
                        this.Fnc1Position = Fnc1Position.None;
                        this.IsIsbtConcatenated = false;
                        break;
                    case '1':
                        this.Fnc1Position = Fnc1Position.First;
                        this.IsIsbtConcatenated = false;
                        break;
                    case '2':
                        this.Fnc1Position = Fnc1Position.Second;
                        this.IsIsbtConcatenated = false;
                        break;
                    case '4':
                        this.Fnc1Position = Fnc1Position.None;
                        this.IsIsbtConcatenated = true;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }

            /// <summary>
            /// True only for modifier '4'.
            /// </summary>
            public bool IsIsbtConcatenated { get; }
        }

        public sealed class EanUpc : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'E';

            internal EanUpc(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // Each modifier sets at most one property, and the others keep their defaults of 0
                // or false. '0' sets nothing, '1' gives AddonDigits 2 and '2' gives 5, while '3'
                // and '4' leave AddonDigits at 0.
                switch (modifier)
                {
                    case '0': break; // everything's fine => no extra field necessary
                    case '1': this.AddonDigits = 2; break;
                    case '2': this.AddonDigits = 5; break;
                    case '3': this.IsAddonIncluded = true; break;
                    case '4': this.IsEan8 = true; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            /// <summary>
            /// Non-zero only for '1' and '2'. For '3' it stays 0 even though IsAddonIncluded is
            /// true.
            /// </summary>
            public int AddonDigits { get; }

            public bool IsAddonIncluded { get; }

            public bool IsEan8 { get; }
        }

        public sealed class Codabar : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'F';

            internal Codabar(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // Uses the same three-way mapping as Interleaved2of5 and Iata2of5: '0' not
                // processed, '1' validated and transmitted, '3' validated and stripped. '2' is
                // rejected.
                switch (modifier)
                {
                    case '0': this.CheckCharacterHandling = CheckCharacterHandling.NotProcessed; break;
                    case '1': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted; break;
                    case '3': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndStripped; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public CheckCharacterHandling CheckCharacterHandling { get; }
        }

        public sealed class Code93 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'G';

            internal Code93(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // Because && binds tighter than ||, this rejects everything outside '0'-'9',
                // 'A'-'Z' and 'a'-'m'. Example: '[' lies between 'Z' and 'a' and is rejected; 'm'
                // passes and 'n' fails. No properties are derived, so the value is only available
                // through Modifier.
                if (modifier < '0' || modifier > '9' && modifier < 'A' || modifier > 'Z' && modifier < 'a' || modifier > 'm')
                    throw InvalidModifier(modifier);
            }
        }

        public sealed class Code11 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'H';

            internal Code11(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // The count and the handling are set together. '0' gives one check character and
                // '1' gives two, both validated and transmitted. '3' sets the count to 0 together
                // with ValidatedAndStripped.
                switch (modifier)
                {
                    case '0':
                        this.CheckCharacterCount = 1;
                        this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted;
                        break;
                    case '1':
                        this.CheckCharacterCount = 2;
                        this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted;
                        break;
                    case '3':
                        this.CheckCharacterCount = 0;
                        this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndStripped;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public int CheckCharacterCount { get; }

            public CheckCharacterHandling CheckCharacterHandling { get; }
        }

        public sealed class Interleaved2of5 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'I';

            internal Interleaved2of5(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                switch (modifier)
                {
                    case '0': this.CheckCharacterHandling = CheckCharacterHandling.NotProcessed; break;
                    case '1': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted; break;
                    case '3': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndStripped; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public CheckCharacterHandling CheckCharacterHandling { get; }
        }

        public sealed class DotCode : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'J';

            internal DotCode(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // '0' and '2' produce identical properties, and only Modifier tells them apart.
                // Only '5' yields FNC1 in second position, and only together with ECI.
                switch (modifier)
                {
                    case '0':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = false;
                        break;
                    case '1':
                        this.Fnc1Position = Fnc1Position.First;
                        this.HasEciProtocol = false;
                        break;
                    case '2':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = false;
                        break;
                    case '3':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = true;
                        break;
                    case '4':
                        this.Fnc1Position = Fnc1Position.First;
                        this.HasEciProtocol = true;
                        break;
                    case '5':
                        this.Fnc1Position = Fnc1Position.Second;
                        this.HasEciProtocol = true;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }

            public bool HasEciProtocol { get; }
        }

        public sealed class Code16K : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'K';

            internal Code16K(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // '0' and '4' both map to Fnc1Position.None, so Modifier is the only difference
                // between them. '3' is rejected.
                switch (modifier)
                {
                    case '0': this.Fnc1Position = Fnc1Position.None; break;
                    case '1': this.Fnc1Position = Fnc1Position.First; break;
                    case '2': this.Fnc1Position = Fnc1Position.Second; break;
                    case '4': this.Fnc1Position = Fnc1Position.None; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }
        }

        public sealed class Pdf417 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'L';

            internal Pdf417(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // Every branch assigns all four properties. '0' and '2' differ only in Modifier.
                // '1' is the only case with BackslashesDoubled and HasEciProtocol. Only '3' to '5'
                // set IsCode128Emulation, with FNC1 First, Second and None respectively.
                switch (modifier)
                {
                    case '0':
                        BackslashesDoubled = false;
                        Fnc1Position = Fnc1Position.None;
                        IsCode128Emulation = false;
                        HasEciProtocol = false;
                        break;
                    case '1':
                        BackslashesDoubled = true;
                        Fnc1Position = Fnc1Position.None;
                        IsCode128Emulation = false;
                        HasEciProtocol = true;
                        break;
                    case '2':
                        BackslashesDoubled = false;
                        Fnc1Position = Fnc1Position.None;
                        IsCode128Emulation = false;
                        HasEciProtocol = false;
                        break;
                    case '3':
                        BackslashesDoubled = false;
                        Fnc1Position = Fnc1Position.First;
                        IsCode128Emulation = true;
                        HasEciProtocol = false;
                        break;
                    case '4':
                        BackslashesDoubled = false;
                        Fnc1Position = Fnc1Position.Second;
                        IsCode128Emulation = true;
                        HasEciProtocol = false;
                        break;
                    case '5':
                        BackslashesDoubled = false;
                        Fnc1Position = Fnc1Position.None;
                        IsCode128Emulation = true;
                        HasEciProtocol = false;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public bool BackslashesDoubled { get; }

            public Fnc1Position Fnc1Position { get; }

            public bool HasEciProtocol { get; }

            public bool IsCode128Emulation { get; }
        }

        public sealed class MsiPlessey : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'M';

            internal MsiPlessey(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // With only two accepted modifiers, CheckCharacterHandling is never NotProcessed
                // here. '1' means stripped in this symbology, whereas in Code39 or Codabar '1'
                // means transmitted.
                switch (modifier)
                {
                    case '0': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted; break;
                    case '1': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndStripped; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public CheckCharacterHandling CheckCharacterHandling { get; }
        }

        public sealed class Codablock : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'O';

            internal Codablock(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // '0', '4' and '6' all give None, and '1' and '5' give First; Second is never
                // produced. '2', '3' and anything else throw.
                switch (modifier)
                {
                    case '0': this.Fnc1Position = Fnc1Position.None; break;
                    case '1': this.Fnc1Position = Fnc1Position.First; break;
                    case '4': this.Fnc1Position = Fnc1Position.None; break;
                    case '5': this.Fnc1Position = Fnc1Position.First; break;
                    case '6': this.Fnc1Position = Fnc1Position.None; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }
        }

        public sealed class Plessey : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'P';

            internal Plessey(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // '0' is the only accepted modifier, and nothing further is derived from it.
                if (modifier != '0')
                    throw InvalidModifier(modifier);
            }
        }

        public sealed class QrCode : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'Q';

            internal QrCode(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // Model is 1 only for '0'; every other accepted modifier means Model 2. Those
                // combine the FNC1 position (None for '1'-'2', First for '3'-'4', Second for
                // '5'-'6') with ECI set for '2', '4' and '6'.
                switch (modifier)
                {
                    case '0':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = false;
                        this.Model = 1;
                        break;
                    case '1':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = false;
                        this.Model = 2;
                        break;
                    case '2':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = true;
                        this.Model = 2;
                        break;
                    case '3':
                        this.Fnc1Position = Fnc1Position.First;
                        this.HasEciProtocol = false;
                        this.Model = 2;
                        break;
                    case '4':
                        this.Fnc1Position = Fnc1Position.First;
                        this.HasEciProtocol = true;
                        this.Model = 2;
                        break;
                    case '5':
                        this.Fnc1Position = Fnc1Position.Second;
                        this.HasEciProtocol = false;
                        this.Model = 2;
                        break;
                    case '6':
                        this.Fnc1Position = Fnc1Position.Second;
                        this.HasEciProtocol = true;
                        this.Model = 2;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }

            public bool HasEciProtocol { get; }

            public int Model { get; }
        }

        public sealed class Iata2of5 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'R';

            internal Iata2of5(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                switch (modifier)
                {
                    case '0': this.CheckCharacterHandling = CheckCharacterHandling.NotProcessed; break;
                    case '1': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndTransmitted; break;
                    case '3': this.CheckCharacterHandling = CheckCharacterHandling.ValidatedAndStripped; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public CheckCharacterHandling CheckCharacterHandling { get; }
        }

        public sealed class Industrial2of5 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'S';

            internal Industrial2of5(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // As with Plessey, '0' is the only valid modifier.
                if (modifier != '0')
                    throw InvalidModifier(modifier);
            }
        }

        public sealed class Code49 : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'T';

            internal Code49(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // Same mapping as Code16K: '0' and '4' both give None, and '3' throws.
                switch (modifier)
                {
                    case '0': this.Fnc1Position = Fnc1Position.None; break;
                    case '1': this.Fnc1Position = Fnc1Position.First; break;
                    case '2': this.Fnc1Position = Fnc1Position.Second; break;
                    case '4': this.Fnc1Position = Fnc1Position.None; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }
        }

        public sealed class Maxicode : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'U';

            internal Maxicode(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // '0' assigns nothing and leaves both flags false. '1' sets only IsStructured, '2'
                // sets only HasEciProtocol and '3' sets both.
                switch (modifier)
                {
                    case '0': break;
                    case '1': this.HasEciProtocol = false; this.IsStructured = true; break;
                    case '2': this.HasEciProtocol = true; this.IsStructured = false; break;
                    case '3': this.HasEciProtocol = true; this.IsStructured = true; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public bool HasEciProtocol { get; }

            public bool IsStructured { get; }
        }
        #endregion

        #region Other symbologies
        public sealed class NonStandard : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'X';

            /// <summary>
            /// Performs no validation, making this the one constructor that never throws. Its
            /// CodeType is Other.
            /// </summary>
            internal NonStandard(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Other)
            {
                // The modifier has to be specified by the user of the symbology.
            }
        }
        #endregion

        #region Code 2D symbologies
        public sealed class DataMatrix : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'd';

            internal DataMatrix(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // IsEcc200 is false only for '0'. '1' to '6' pair FNC1 None, First and Second,
                // with ECI off for '1'-'3' and on for '4'-'6'.
                switch (modifier)
                {
                    case '0':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = false;
                        this.IsEcc200 = false;
                        break;
                    case '1':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = false;
                        this.IsEcc200 = true;
                        break;
                    case '2':
                        this.Fnc1Position = Fnc1Position.First;
                        this.HasEciProtocol = false;
                        this.IsEcc200 = true;
                        break;
                    case '3':
                        this.Fnc1Position = Fnc1Position.Second;
                        this.HasEciProtocol = false;
                        this.IsEcc200 = true;
                        break;
                    case '4':
                        this.Fnc1Position = Fnc1Position.None;
                        this.HasEciProtocol = true;
                        this.IsEcc200 = true;
                        break;
                    case '5':
                        this.Fnc1Position = Fnc1Position.First;
                        this.HasEciProtocol = true;
                        this.IsEcc200 = true;
                        break;
                    case '6':
                        this.Fnc1Position = Fnc1Position.Second;
                        this.HasEciProtocol = true;
                        this.IsEcc200 = true;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }

            public bool HasEciProtocol { get; }

            public bool IsEcc200 { get; }
        }
        #endregion

        #region Code 1D symbologies
        public sealed class Gs1Databar : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'e';

            internal Gs1Databar(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code1D)
            {
                // '0' and '2' give the same properties. Only '1' sets IsAfterSymbolSeparator and
                // only '3' sets HasEciProtocol, never both at once. The type is Code1D.
                switch (modifier)
                {
                    case '0':
                        this.IsAfterSymbolSeparator = false;
                        this.HasEciProtocol = false;
                        break;
                    case '1':
                        this.IsAfterSymbolSeparator = true;
                        this.HasEciProtocol = false;
                        break;
                    case '2':
                        this.IsAfterSymbolSeparator = false;
                        this.HasEciProtocol = false;
                        break;
                    case '3':
                        this.IsAfterSymbolSeparator = false;
                        this.HasEciProtocol = true;
                        break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public bool HasEciProtocol { get; }

            public bool IsAfterSymbolSeparator { get; }
        }
        #endregion

        #region Code 2D symbologies
        public sealed class GridMatrix : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'g';

            internal GridMatrix(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // Accepts any digit from '0' to '9' and derives nothing from it.
                if (modifier < '0' || modifier > '9')
                    throw InvalidModifier(modifier);
            }
        }
        #endregion

        #region Other symbologies
        public sealed class Ocr : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'o';

            internal Ocr(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Other)
            {
                // Same digit-only check as GridMatrix, but the type is Other.
                if (modifier < '0' || modifier > '9')
                    throw InvalidModifier(modifier);
            }
        }
        #endregion

        #region Code 2D symbologies
        public sealed class Aztec : CodeIdentifier
        {
            public const char CODE_CHARACTER = 'z';

            internal Aztec(char modifier) : base(CODE_CHARACTER, modifier, CodeType.Code2D)
            {
                // Each branch sets at most one property, and the rest keep their defaults of
                // Fnc1Position.None and false. Example: 'B' yields IsStructuredAppend true with
                // FNC1 None and no ECI; 'C' yields only IsRune. Letters are matched in upper case
                // only, so 'c' throws.
                switch (modifier)
                {
                    case '0': break;
                    case '1':
                    case '2': this.HasEciProtocol = true; break;
                    case '3': this.Fnc1Position = Fnc1Position.First; break;
                    case '4':
                    case '5': this.Fnc1Position = Fnc1Position.Second; break;
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case 'A':
                    case 'B': this.IsStructuredAppend = true; break;
                    case 'C': this.IsRune = true; break;
                    default: throw InvalidModifier(modifier);
                }
            }

            public Fnc1Position Fnc1Position { get; }

            public bool HasEciProtocol { get; }

            public bool IsRune { get; }

            public bool IsStructuredAppend { get; }
        }
        #endregion

        /// <summary>
        /// NotProcessed is the zero value, so it is what a CheckCharacterHandling property reads if
        /// a constructor leaves it unassigned.
        /// </summary>
        public enum CheckCharacterHandling
        {
            NotProcessed,
            ValidatedAndTransmitted,
            ValidatedAndStripped
        }

        /// <summary>
        /// Fixed per subclass through the base constructor. Gs1Databar is Code1D, while Code16K,
        /// Code49 and Codablock are tagged Code2D.
        /// </summary>
        public enum CodeType
        {
            Code1D,
            Code2D,
            Other
        }

        /// <summary>
        /// None is the zero value. It is what Fnc1Position reads when a branch does not assign it,
        /// as in Aztec for every modifier other than '3', '4' and '5'.
        /// </summary>
        public enum Fnc1Position
        {
            None,
            First,
            Second
        }
    }
}
