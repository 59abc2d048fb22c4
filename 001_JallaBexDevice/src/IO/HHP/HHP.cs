/*
 * Builds and parses a tagged request/response byte protocol. A Request holds Commands, and each
 * Command holds Parameters that share one tag. ToByteArray joins them with parameter and command
 * separators, writing a command's tag once, before its first parameter's subtag. The same prefix
 * rule, CreatePrefix, drives two other paths: Matches, which scans received bytes for a reply to
 * this request, and ParseResponse, which turns a reply body into Response entries whose last byte
 * is a status. Response then offers per-parameter data lookup and EnsureSuccess, and Handle lets a
 * caller wait for the Response that the receiving side supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using JallaBex.Support;

namespace JallaBex.Device.IO.HHP
{
  public sealed class Parameter
  {
    /// <summary>
    /// Byte placed between the parameters of one command; it is also used to split a command's
    /// reply into per-parameter pieces.
    /// </summary>
    internal const byte SEPARATOR = 0x2C;

    public readonly string Tag;
    public readonly string SubTag;
    public readonly byte[] Data;

    /// <summary>
    /// Builds a parameter with no data, so ToByteArray emits only the subtag.
    /// </summary>
    public Parameter(string tag, string subTag) : this(tag, subTag, (byte[])null)
    {
    }

    /// <summary>
    /// Null or empty text becomes null data, so it serializes the same as the two-argument form;
    /// any other text is encoded with Request.Encoding.
    /// </summary>
    public Parameter(string tag, string subTag, string data) : this(tag, subTag, (String.IsNullOrEmpty(data) ? null : Request.Encoding.GetBytes(data)))
    {
    }

    public Parameter(string tag, string subTag, byte[] data)
    {
      Tag = tag;
      SubTag = subTag;
      Data = data;
    }

    /// <summary>
    /// Emits the subtag followed by the data bytes. The tag is left out because Command.ToByteArray
    /// writes it once for the whole command.
    /// </summary>
    public byte[] ToByteArray()
    {
      var result = new List<byte>();

      result.AddRange(Request.Encoding.GetBytes(SubTag));

      if (this.Data != null && this.Data.Length != 0)
      {
        result.AddRange(Data);
      }

      return result.ToArray();
    }
  }

  public sealed class Request
  {
    public sealed class Command
    {
      /// <summary>
      /// Byte placed between the commands of a request; it is also used to split a response body
      /// into per-command chunks.
      /// </summary>
      internal const byte SEPARATOR = 0x3B;

      public readonly string Tag;
      public readonly Parameter[] Parameters;

      /// <summary>
      /// Every parameter must carry the same tag, and that tag becomes the command's tag. Mixed
      /// tags or an empty list throw ArgumentException.
      /// </summary>
      public Command(params Parameter[] parameters)
      {
        if (parameters == null || parameters.Length == 0)
          throw new ArgumentException("At least one parameter is required!", nameof(parameters));

        string tag;

        if (!parameters.Select((p) => p.Tag).Distinct().Single(out tag))
          throw new ArgumentException("All parameters must have the same tag!", nameof(parameters));

        Parameters = parameters;
        Tag = tag;
      }

      /// <summary>
      /// For tag "T" with parameters whose subtags are "A" and "B", this produces "T", "A", A's
      /// data, the parameter separator, then "B" and B's data.
      /// </summary>
      public byte[] ToByteArray()
      {
        var result = new List<byte>();

        result.AddRange(Request.Encoding.GetBytes(this.Tag));

        for (int i = 0; i < Parameters.Length; i++)
        {
          if (i > 0)
          {
            result.Add(Parameter.SEPARATOR);
          }

          result.AddRange(Parameters[i].ToByteArray());
        }

        return result.ToArray();
      }
    }

    public sealed class Match
    {
      /// <summary>
      /// Shared failed result: Request is null, so Success is false, with Index -1 and Length 0.
      /// </summary>
      public static readonly Match Empty = new Match(null, -1, 0);

      internal Match(Request request, int index, int length)
      {
        Index = index;
        Length = length;
        Request = request;
      }

      public int Index { get; private set; }

      public int Length { get; private set; }

      public Request Request { get; private set; }

      public bool Success
      {
        get
        {
          return Request != null;
        }
      }
    }

    internal static readonly Encoding Encoding = Encoding.ASCII;

    public readonly Command[] Commands;
    public readonly StorageType StorageType;

    /// <summary>
    /// The side that receives the reply completes this handle, releasing callers waiting in
    /// WaitForResult or WaitForSuccess.
    /// </summary>
    public readonly ResultWaitHandle<Response> Handle = new ResultWaitHandle<Response>();

    public Request(StorageType storageType, params Command[] commands)
    {
      if (commands == null || commands.Length == 0)
        throw new ArgumentException("At least one command is required!", nameof(commands));

      StorageType = storageType;

      Commands = commands;
    }

    /// <summary>
    /// Returns the bytes a reply to this request begins with: the first command's tag plus its
    /// first parameter's subtag.
    /// </summary>
    public byte[] GetPrefix()
    {
      return CreatePrefix(0, 0);
    }

    /// <summary>
    /// Null or empty content yields Match.Empty; otherwise matching always starts at offset 0.
    /// </summary>
    public Match Matches(byte[] content)
    {
      if (content == null || content.Length == 0)
      {
        return Match.Empty;
      }

      return Matches(content, 0);
    }

    /// <summary>
    /// Splits the body on Command.SEPARATOR into one chunk per command before the per-parameter
    /// parsing below.
    /// </summary>
    public Response ParseResponse(byte[] body)
    {
      if (body == null || body.Length == 0)
        throw new Exception("Invalid body!");

      return ParseResponse(body.Split(Command.SEPARATOR).ToList());
    }

    public byte[] ToByteArray()
    {
      var result = new List<byte>();

      for (int i = 0; i < Commands.Length; i++)
      {
        if (i > 0)
        {
          result.Add(Command.SEPARATOR);
        }

        result.AddRange(Commands[i].ToByteArray());
      }

      return result.ToArray();
    }

    public Response WaitForResult()
    {
      return Handle.WaitForResult();
    }

    public Response WaitForResult(int timeout)
    {
      return Handle.WaitForResult(timeout);
    }

    /// <summary>
    /// Waits for the response, then throws an AggregateException if any entry's status is not ACK.
    /// </summary>
    public Response WaitForSuccess()
    {
      var response = WaitForResult();
      response.EnsureSuccess();
      return response;
    }

    public Response WaitForSuccess(int timeout)
    {
      var response = WaitForResult(timeout);
      response.EnsureSuccess();
      return response;
    }

    /// <summary>
    /// Only the first parameter of a command carries the command tag, matching how
    /// Command.ToByteArray writes them. For command "T" with subtags "A" and "B", index 0 gives
    /// "TA" and index 1 gives "B".
    /// </summary>
    private byte[] CreatePrefix(int commandIndex, int parameterIndex)
    {
      var command = Commands[commandIndex];
      var parameter = command.Parameters[parameterIndex];

      var prefix = new List<byte>();

      if (parameterIndex == 0)
      {
        prefix.AddRange(Encoding.GetBytes(command.Tag));
      }

      prefix.AddRange(Encoding.GetBytes(parameter.SubTag));

      return prefix.ToArray();
    }

    /// <summary>
    /// Walks the parameters in order, checking each expected prefix at the current position and
    /// then skipping to the next status byte. A parameter separator must follow within a command,
    /// and a command separator between commands. After the last parameter of the last command, the
    /// match ends just past its status byte. Any mismatch, missing status or running out of content
    /// returns Match.Empty.
    /// </summary>
    private Match Matches(byte[] content, int startIndex)
    {
      var index = startIndex;

      for (int i = 0; i < this.Commands.Length; i++)
      {
        var parameters = this.Commands[i].Parameters;

        for (int j = 0; j < parameters.Length; j++)
        {
          var prefix = this.CreatePrefix(i, j);

          byte separator = Parameter.SEPARATOR;

          if (!new ArraySegment<byte>(content, index, content.Length - index).StartsWith(prefix))
          {
            return Match.Empty;
          }

          // The first ACK, NAK or ENQ byte after the prefix is taken as this parameter's status;
          // the bytes skipped to reach it are its data.
          var next = Array.FindIndex(content, index + prefix.Length, (b) => (Array.IndexOf(Response.STATUS_VALUES, b) >= 0));

          if (next == -1)
          {
            return Match.Empty;
          }

          index = next + 1;

          // On a command's last parameter, the expected separator switches to the command
          // separator, unless this is the very last parameter of the request, in which case the
          // match is complete.
          if (j == parameters.Length - 1)
          {
            if (i == this.Commands.Length - 1)
            {
              return new Match(this, startIndex, index - startIndex);
            }

            separator = Command.SEPARATOR;
          }

          if (index >= content.Length || content[index] != separator)
          {
            return Match.Empty;
          }

          index++;
        }
      }

      return Match.Empty;
    }

    /// <summary>
    /// Each command chunk must split into exactly as many pieces as the command has parameters.
    /// Each piece must start with its prefix and be longer than it. Example: a piece of 5 bytes
    /// with prefix "TA" yields data of 5 - 1 - 2 = 2 bytes from offset 2, and its last byte as
    /// status.
    /// </summary>
    private Response ParseResponse(List<byte[]> responses)
    {
      if (responses == null || responses.Count != Commands.Length)
        throw new Exception("Invalid response!");

      var entries = new List<Response.Entry>();

      for (int i = 0; i < responses.Count; i++)
      {
        var command = this.Commands[i];
        var responseParameters = responses[i].Split(Parameter.SEPARATOR).ToList();

        if (responseParameters.Count != command.Parameters.Length)
          throw new Exception("Invalid response!");

        for (int j = 0; j < command.Parameters.Length; j++)
        {
          var responseParameter = responseParameters[j];
          var prefix = CreatePrefix(i, j);

          if (responseParameter.Length <= prefix.Length || !responseParameter.StartsWith(prefix))
            throw new Exception("Invalid response!");

          var status = responseParameter.Last();
          var data = responseParameter.GetRange(prefix.Length, responseParameter.Length - 1 - prefix.Length);

          entries.Add(new Response.Entry(command.Tag, command.Parameters[j].SubTag, data, status));
        }
      }

      return new Response(entries.AsReadOnly());
    }
  }

  /// <summary>
  /// Parsed reply with one entry per request parameter, in request order, each holding its data and
  /// status byte.
  /// </summary>
  public sealed class Response
  {
    internal sealed class Entry
    {
      public readonly string Tag;
      public readonly string SubTag;
      public readonly byte[] Data;
      public readonly byte Status;

      internal Entry(string tag, string subTag, byte[] data, byte status)
      {
        this.Tag = tag;
        this.SubTag = subTag;
        this.Data = data;
        this.Status = status;
      }
    }

    private const byte ACK = 0x06;
    private const byte NAK = 0x15;
    private const byte ENQ = 0x05;

    internal static readonly byte[] STATUS_VALUES = new byte[] { ACK, NAK, ENQ };

    private readonly IEnumerable<Entry> entries;

    internal Response(IEnumerable<Entry> entries)
    {
      this.entries = entries;
    }

    public byte[] Get(Parameter parameter)
    {
      return Get(parameter.Tag, parameter.SubTag);
    }

    /// <summary>
    /// Returns the data of the first entry with this tag and subtag, and throws if there is none.
    /// </summary>
    public byte[] Get(string tag, string subTag)
    {
      var entry = entries.FirstOrDefault((e) => e.Tag == tag && e.SubTag == subTag);

      if (entry == null)
        throw new Exception($"No response for command '{tag}{subTag}'");

      return entry.Data;
    }

    /// <summary>
    /// Checks every entry rather than stopping at the first failure, so the AggregateException
    /// lists each failing parameter. ENQ means an invalid command, NAK means out-of-range data, and
    /// any other non-ACK value is unhandled.
    /// </summary>
    public void EnsureSuccess()
    {
      var exceptions = new List<Exception>();

      foreach (var entry in entries)
      {
        switch (entry.Status)
        {
          case ENQ:
            exceptions.Add(new Exception($"Invalid command '{entry.Tag}{entry.SubTag}'"));
            break;

          case NAK:
            exceptions.Add(new Exception($"Data field out of range for command '{entry.Tag}{entry.SubTag}'"));
            break;

          case ACK:
            break;

          default:
            exceptions.Add(new Exception($"Unhandled state {entry.Status.ToHexString("0x")} for command '{entry.Tag}{entry.SubTag}'"));
            break;
        }
      }

      if (exceptions.Count > 0)
        throw new AggregateException(exceptions);
    }
  }
}
