/*
 * Base for engine transports. It holds connection options and timeouts, turns received text
 * messages into packets raised as "packet" events, and answers open and close packets by raising
 * "open" and "close". Subclasses supply the wire handling through Open, Close, Send and Write,
 * using CreateUri for the endpoint and Encode for each packet.
 */
using EngineIO;
using JallaBex.Support;
using System;
using System.Net;
using System.Text;
using System.Web;

namespace JallaBex.Device.IO.Engine.IO {
  public abstract class Transport : Emitter {
    /// <summary>
    /// Connection settings shared with the subclass; Query and Cookies change while the transport
    /// is in use.
    /// </summary>
    public class Options {
      public string Host { get; }

      public int Port { get; }

      public string Path { get; }

      public string Query { get; private set; }

      public CookieCollection Cookies { get; }

      public bool IsSecure { get; }

      public Options(string host, int port, string path, bool isSecure) {
        this.Host = host;
        this.Port = port;
        this.Path = path;
        this.Query = string.Empty;
        this.Cookies = new CookieCollection();
        this.IsSecure = isSecure;
      }

      /// <summary>
      /// Re-parses the current query, adds the parameter and re-encodes the result, then returns
      /// this so calls can be chained.
      /// </summary>
      public Options AddQueryParameter(string name, object value) {
        var queryParameters = HttpUtility.ParseQueryString(this.Query);
        queryParameters.Add(name, value.ToString());

        this.Query = queryParameters.ToString();

        return this;
      }
    }

    protected readonly log4net.ILog logger;
    protected readonly Options options;

    public abstract string Name { get; }

    public Transport(Options options) {
      this.logger = log4net.LogManager.GetLogger(this.GetType());
      this.options = options;

      // Defaults in milliseconds; PollingTransport passes these values straight to Task.Wait.
      this.OpenTimeout = 5000;
      this.ReadTimeout = 1000;
      this.WriteTimeout = 1000;
    }

    public int OpenTimeout {
      get;
      set;
    }

    public int ReadTimeout {
      get;
      set;
    }

    public int WriteTimeout {
      get;
      set;
    }

    #region Events
    public const string EVENT_OPEN = "open";
    public const string EVENT_CLOSE = "close";
    public const string EVENT_PACKET = "packet";
    public const string EVENT_ERROR = "error";
    #endregion

    #region Message & Packets
    protected void OnMessageReceived(string message) {
      // Any failure, including on an empty message, is logged here rather than propagated to the
      // caller.
      try {
        if (message[0] == 'b') {
          var dataType = message[1].GetNumericValue();
          var binaryData = Convert.FromBase64String(message.Substring(2));
          throw new NotImplementedException("Binary processing not implemented!");
        }
        else {
          // The first character is the packet type digit, so "4hi" gives type 4 with data "hi".
          var type = (PacketType)message[0].GetNumericValue();
          OnPacketReceived(new Packet(type, message.Substring(1)));
        }
      }
      catch (Exception ex) {
        logger.Error("Error processing message!", ex);
      }
    }

    /// <summary>
    /// Every packet raises the packet event first; open and close packets then also call OnOpen or
    /// OnClose.
    /// </summary>
    private void OnPacketReceived(Packet packet) {
      Emit(EVENT_PACKET, packet);
      switch (packet.Type) {
        case PacketType.Open:
          OnOpen();
          break;
        case PacketType.Close:
          OnClose();
          break;
      }
    }

    protected virtual void OnOpen() {
      Emit(EVENT_OPEN);
    }

    protected virtual void OnClose() {
      Emit(EVENT_CLOSE);
    }

    protected Uri CreateUri(string schema) {
      var uriBuilder = new UriBuilder() {
        Scheme = schema,
        Host = options.Host,
        Port = options.Port,
        Path = options.Path,
        Query = options.Query
      };

      return uriBuilder.Uri.AddQueryParameter("transport", Name);
    }

    public abstract void Open();
    public abstract void Close();
    public abstract void Send(params Packet[] packets);

    protected abstract void Write(string data);

    /// <summary>
    /// Writes the numeric type followed by the data; a type of 2 with null or empty Data encodes as
    /// "2".
    /// </summary>
    protected string Encode(Packet packet) {
      var encodedPacketBuilder = new StringBuilder();

      encodedPacketBuilder.Append((int)packet.Type);
      if (!string.IsNullOrEmpty(packet.Data)) {
        encodedPacketBuilder.Append(packet.Data);
      }

      return encodedPacketBuilder.ToString();
    }

    /// <summary>
    /// UTF-8, which WebSocketTransport uses to turn frames into bytes.
    /// </summary>
    protected readonly Encoding encoding = Encoding.UTF8;
    #endregion
  }
}
