/*
 * Builds smartcard APDU commands and gives card implementations helpers that send them through an
 * ISmartcardReader. A SelectFileCommand is made with a fluent chain. Builder picks the selection
 * mode (P1) and any identifier, path or name as data; OccurrenceBuilder adds an occurrence;
 * ResponseBuilder adds a response type; and CommandBuilder.Build packs both into P2. Subclasses
 * call SelectFile and ReadBinary on the reader, and GetImplementations finds concrete card types
 * by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using JallaBex.Support;

namespace JallaBex.Device.IO.Smartcard
{
  public abstract class Smartcard : ISmartcard
  {
    public class GetDataCommand : ApduCommand
    {
      public GetDataCommand()
        : base(CLA: 0xFF, INS: 0xCA, P1: 0x00, P2: 0x00, Le: 0x00)
      {
      }
    }

    public class SelectFileCommand : ApduCommand
    {
      public const UInt16 ERROR_FILE_NOT_FOUND = 0x6A82;

      public enum Occurrence : byte
      {
        First = 0x0,
        Last = 0x1,
        Next = 0x2,
        Previous = 0x3
      }

      public enum ResponseType : byte
      {
        FCI = 0x0,
        FCP = 0x1,
        FMD = 0x2,
        NoResponse = 0x3
      }

      public static class Builder
      {
        /// <summary>
        /// Selects with P1 0x00 and no data or occurrence.
        /// </summary>
        public static ResponseBuilder MF()
        {
          return new ResponseBuilder(0x00, null, null);
        }

        public static DFBuilder DF()
        {
          return new DFBuilder();
        }

        public static EFBuilder EF()
        {
          return new EFBuilder();
        }

        /// <summary>
        /// The path must consist of whole 2-byte identifiers. A leading MF identifier is removed
        /// before the rest is sent with P1 0x08.
        /// </summary>
        public static ResponseBuilder ByAbsolutePath(byte[] path)
        {
          if (path == null)
            throw new ArgumentNullException("path");
          if (path.Length % 2 != 0)
            throw new ArgumentException("Array must be multiple of UInt16!", "path");
          if (path.Take(2).SequenceEqual(Smartcard.MF))
          {
            path = path.Skip(2).ToArray();
          }
          return new ResponseBuilder(0x08, path, null);
        }

        public static ResponseBuilder ByRelativePath(byte[] path)
        {
          if (path == null)
            throw new ArgumentNullException("path");
          if (path.Length % 2 != 0)
            throw new ArgumentException("Array must be multiple of UInt16!", "path");
          return new ResponseBuilder(0x09, path, null);
        }
      }

      public class DFBuilder : FileIdentifierBuilder
      {
        /// <summary>
        /// Names longer than 16 bytes are rejected; a valid name is sent as data with P1 0x04.
        /// </summary>
        public OccurrenceBuilder ByName(byte[] name)
        {
          if (name == null)
            throw new ArgumentNullException("name");
          if (name.Length > 16)
            throw new ArgumentException("Name is too long!", "name");

          return new OccurrenceBuilder(0x04, name);
        }

        public ResponseBuilder Parent()
        {
          return new ResponseBuilder(0x03, null, null);
        }

        protected override OccurrenceBuilder ChildById(UInt16 id)
        {
          return new OccurrenceBuilder(0x01, BigEndianConverter.GetBytes(id));
        }
      }

      public class EFBuilder : FileIdentifierBuilder
      {
        protected override OccurrenceBuilder ChildById(UInt16 id)
        {
          return new OccurrenceBuilder(0x02, BigEndianConverter.GetBytes(id));
        }
      }

      public abstract class FileIdentifierBuilder
      {
        /// <summary>
        /// TopDirectoryOnly defers to the subclass, which uses P1 0x01 for a DF and 0x02 for an EF.
        /// AllDirectories uses P1 0x00 for either, and any other value throws.
        /// </summary>
        public OccurrenceBuilder ById(UInt16 id, System.IO.SearchOption searchOption)
        {
          switch (searchOption)
          {
            case System.IO.SearchOption.TopDirectoryOnly:
              return this.ChildById(id);

            case System.IO.SearchOption.AllDirectories:
              return new OccurrenceBuilder(0x00, BigEndianConverter.GetBytes(id));

            default:
              throw new ArgumentException("Invalid search options!", nameof(searchOption));
          }
        }

        protected abstract OccurrenceBuilder ChildById(UInt16 id);
      }

      public class OccurrenceBuilder
      {
        private readonly byte P1;
        private readonly byte[] Data;

        public OccurrenceBuilder(byte P1, byte[] Data)
        {
          this.P1 = P1;
          this.Data = Data;
        }

        public ResponseBuilder First()
        {
          return new ResponseBuilder(this.P1, this.Data, Occurrence.First);
        }

        public ResponseBuilder Last()
        {
          return new ResponseBuilder(this.P1, this.Data, Occurrence.Last);
        }

        public ResponseBuilder Next()
        {
          return new ResponseBuilder(this.P1, this.Data, Occurrence.Next);
        }

        public ResponseBuilder Previous()
        {
          return new ResponseBuilder(this.P1, this.Data, Occurrence.Previous);
        }
      }

      /// <summary>
      /// Is itself a CommandBuilder with ResponseType.NoResponse, so Build can be called without
      /// choosing a response type.
      /// </summary>
      public class ResponseBuilder : CommandBuilder
      {
        public ResponseBuilder(byte P1, byte[] Data, Occurrence? occurrence)
          : base(P1, Data, occurrence, ResponseType.NoResponse)
        {
        }

        public CommandBuilder ReturningFCI()
        {
          return new CommandBuilder(P1, Data, Occurrence, ResponseType.FCI);
        }

        public CommandBuilder ReturningFCP()
        {
          return new CommandBuilder(P1, Data, Occurrence, ResponseType.FCP);
        }

        public CommandBuilder ReturningFMD()
        {
          return new CommandBuilder(P1, Data, Occurrence, ResponseType.FMD);
        }
      }

      public class CommandBuilder
      {
        protected readonly byte P1;
        protected readonly byte[] Data;
        protected readonly Occurrence? Occurrence;
        private readonly ResponseType ResponseType;

        public CommandBuilder(byte P1, byte[] Data, Occurrence? occurrence, ResponseType responseType)
        {
          this.P1 = P1;
          this.Data = Data;
          this.Occurrence = occurrence;
          this.ResponseType = responseType;
        }

        /// <summary>
        /// P2 holds the response type in bits 2-3 and the occurrence in bits 0-1. Example: FCP (1)
        /// with Next (2) gives (1 &lt;&lt; 2) | 2 = 0x06, while NoResponse with no occurrence gives
        /// 0x0C. Only NoResponse omits Le; the other types send Le 0x00.
        /// </summary>
        public SelectFileCommand Build()
        {
          byte P2 = (byte)(((byte)this.ResponseType & 0x03) << 2);

          if (this.Occurrence.HasValue)
          {
            P2 |= (byte)((byte)this.Occurrence.Value & 0x03);
          }

          return this.ResponseType == ResponseType.NoResponse ? new SelectFileCommand(P1, P2, this.Data) : new SelectFileCommand(P1, P2, this.Data, 0x00);
        }
      }

      private SelectFileCommand(byte P1, byte P2, byte[] Data, byte? Le = null)
        : base(0x00, 0xA4, P1, P2, Data, Le)
      {
      }
    }

    public const UInt16 SCARD_SUCCESS = 0x9000;

    /// <summary>
    /// Paths are sequences of 2-byte identifiers built through CreatePath; EF_DIR appends its
    /// identifier to MF's bytes.
    /// </summary>
    protected static readonly byte[] MF = CreatePath(null, 0x3F00);
    protected static readonly byte[] EF_DIR = CreatePath(MF, 0x2F00);

    protected readonly ISmartcardReader reader;

    public Smartcard(ISmartcardReader reader)
    {
      this.reader = reader;
    }

    /// <summary>
    /// Scans the assembly that defines Smartcard for non-abstract types assignable to T.
    /// </summary>
    public static IEnumerable<Type> GetImplementations<T>() where T : ISmartcard
    {
      return typeof(Smartcard).Assembly.GetTypes().Where((type) => typeof(T).IsAssignableFrom(type) && !type.IsAbstract);
    }

    protected byte[] ReadBinary(UInt16 offset, Byte length)
    {
      return this.reader.Send(CreateReadBinaryCommand(offset, length));
    }

    /// <summary>
    /// Takes the last two response bytes as the status word and throws unless they equal
    /// SCARD_SUCCESS.
    /// </summary>
    protected void SelectFile(SelectFileCommand command)
    {
      var response = this.reader.Send(command);

      if (BigEndianConverter.ToUInt16(response, response.Length - 2) != SCARD_SUCCESS)
        throw new Exception("Error selecting file!");
    }

    /// <summary>
    /// Appends the 2-byte form of id after parent's bytes; a null parent starts a new path.
    /// </summary>
    protected static byte[] CreatePath(byte[] parent, UInt16 id)
    {
      var list = new List<byte>();

      if (parent != null)
      {
        list.AddRange(parent);
      }

      list.AddRange(BigEndianConverter.GetBytes(id));

      return list.ToArray();
    }

    /// <summary>
    /// Splits the offset into P1 (high byte) and P2 (low byte), so 0x0123 gives P1 0x01 and P2
    /// 0x23. A high byte above 0x80 throws, which rejects offsets past 0x80FF, and length becomes
    /// Le.
    /// </summary>
    private static ApduCommand CreateReadBinaryCommand(UInt16 offset, byte length)
    {
      var P1 = (byte)(offset >> 8 & 0xFF);
      var P2 = (byte)(offset & 0xFF);

      if (P1 > 0x80)
        throw new ArgumentOutOfRangeException("offset");

      return new ApduCommand(CLA: 0x00, INS: 0xB0, P1: P1, P2: P2, Le: length);
    }

    public abstract void OnCardDetected(HandledEventArgs e);
  }
}
