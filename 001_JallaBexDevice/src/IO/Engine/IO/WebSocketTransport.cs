/*
 * Transport over one WebSocketClient text connection. Open connects and raises the open event
 * itself once connected, each received text passes through OnMessageReceived, and Send writes one
 * frame per encoded packet with no length prefix.
 */
using EngineIO;
using System.Net.WebSockets;
using System.Text;

namespace JallaBex.Device.IO.Engine.IO {
  public class WebSocketTransport : Transport {
    /// <summary>
    /// Created in Open; Close, Send and Write all expect Open to have run first.
    /// </summary>
    private WebSocketClient client;

    public WebSocketTransport(Options options) : base(options) { }

    public override string Name => "websocket";

    /// <summary>
    /// A lost connection becomes an error event rather than a close event.
    /// </summary>
    private void WebSocket_ConnectionLost(object sender, System.EventArgs e) {
      Emit(EVENT_ERROR, new TransportException("WebSocket connection lost!"));
    }

    public override void Open() {
      client = new WebSocketClient(CreateUri(options.IsSecure ? "wss" : "ws"), null, new string[0]) {
        OpenTimeout = this.OpenTimeout,
        ReadTimeout = this.ReadTimeout,
        WriteTimeout = this.WriteTimeout,
        MessageType = WebSocketMessageType.Text,
        Cookies = options.Cookies,
      };

      client.ConnectionLost += WebSocket_ConnectionLost;
      // Received texts follow the same decoding path that PollingTransport uses.
      client.MessageReceived += OnMessageReceived;

      client.Connect();
      if (client.IsConnected) {
        OnOpen();
      }
    }

    public override void Close() {
      client.ConnectionLost -= WebSocket_ConnectionLost;
      client.MessageReceived -= OnMessageReceived;

      // Unhooks the handlers first, so the disconnect raises no error event.
      client.Disconnect();
    }

    public override void Send(params Packet[] packets) {
      foreach (var packet in packets) {
        Write(Encode(packet));
      }
    }

    protected override void Write(string data) {
      client.Write(encoding.GetBytes(data));
    }
  }
}
