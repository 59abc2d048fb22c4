/*
 * HTTP long-polling transport. Open makes one GET whose response should carry an open packet, and
 * Transport then calls OnOpen, which starts a background loop of blocking GETs that runs until the
 * token source is cancelled. Each GET response is split into length-prefixed messages and passed
 * through TaskUtils.ProcessAsync to OnMessageReceived. Send packs packets into one length-prefixed
 * body and POSTs it. Close cancels the loop and blocks until ShutdownPolling signals the reset
 * event, which also reports any loop failure as an error event.
 */
using EngineIO;
using log4net;
using JallaBex.Support;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Device.IO.Engine.IO {
  public class PollingTransport : Transport {
    /// <summary>
    /// Created by StartPolling and null before then; Write and Poll fall back to
    /// CancellationToken.None while it is null.
    /// </summary>
    private CancellationTokenSource tokenSource;
    /// <summary>
    /// Created by Close just before cancelling; ShutdownPolling sets it when the loop task
    /// finishes, which releases Close.
    /// </summary>
    private ManualResetEvent handleShutdown;

    public PollingTransport(Options options) : base(options) { }

    public override string Name => "polling";

    protected override void OnOpen() {
      // Starting the loop first means tokenSource already exists when open listeners run and
      // perhaps send.
      StartPolling().ContinueWith(t => ShutdownPolling(t));

      base.OnOpen();
    }

    public override void Open() {
      // A single handshake poll limited to OpenTimeout (5000 ms by default); the open packet in
      // its response starts the polling loop.
      Poll(OpenTimeout);
    }

    public override void Close() {
      // Does nothing before opening or once already cancelled, so a repeated call returns at once.
      if (tokenSource != null && !tokenSource.IsCancellationRequested) {
        handleShutdown = new ManualResetEvent(false);

        tokenSource.Cancel();

        handleShutdown.WaitOne();
      }
    }

    public override void Send(params Packet[] packets) {
      var payload = new StringBuilder();
      foreach(var packet in packets) {
        var encodedPacket = this.Encode(packet);

        // Each packet is framed as length:encoding, so a packet encoding to "4hi" is sent as
        // "3:4hi".
        payload.Append(encodedPacket.Length).Append(":").Append(encodedPacket);
      }
      Write(payload.ToString());
    }

    protected override void Write(string data) {
      // Writes made after cancellation are dropped without an error.
      if (tokenSource != null && tokenSource.IsCancellationRequested) {
        return;
      }

      try {
        var request = CreateRequest("POST", data);
        if (logger.IsVerboseEnabled()) {
          LogRequest(request, data);
        }

        // A WebException is mapped to its Response, so HTTP error statuses reach EnsureStatusCode
        // instead of failing here.
        var handler = Try.Of(request.GetResponseAsync(tokenSource?.Token ?? CancellationToken.None))
          .Handle<WebException>(ex => ex.Response);
        // Waits at most WriteTimeout (1000 ms by default); when it expires the request is aborted
        // and a TimeoutException reaches the caller.
        if (!handler.Wait(WriteTimeout)) {
          request.Abort();
          throw new TimeoutException("Write timeout");
        }

        var response = handler.Result as HttpWebResponse;
        using (response) {
          if (logger.IsVerboseEnabled()) {
            LogResponse(response);
          }

          EnsureStatusCode(response, HttpStatusCode.OK);
        }
      }
      catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A timeout of -1 waits without limit, as the polling loop uses.
    /// </summary>
    private void Poll(int timeout) {
      if (tokenSource != null && tokenSource.IsCancellationRequested) {
        return;
      }

      try {
        var request = CreateRequest();
        if (logger.IsVerboseEnabled()) {
          LogRequest(request);
        }

        var handler = Try.Of(request.GetResponseAsync(tokenSource?.Token ?? CancellationToken.None))
          .Handle<WebException>(ex => ex.Response);
        if (!handler.Wait(timeout)) {
          request.Abort();
          throw new TimeoutException("Polling timeout");
        }

        var responseBody = null as string;
        var response = handler.Result as HttpWebResponse;
        using (response) {
          // The body is read before the status check so that it is logged even for error
          // responses.
          responseBody = response.GetContent();
          if (logger.IsVerboseEnabled()) {
            LogResponse(response, responseBody);
          }

          EnsureStatusCode(response, HttpStatusCode.OK);

          // Response cookies are merged into the shared options, so later polls and posts send
          // them back.
          options.Cookies.Add(response.Cookies);
          TaskUtils.ProcessAsync(() => ProcessResponse(responseBody));
        }
      }
      catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Splits a payload of length:message frames. For "3:4hi2:40" the first pass reads length 3 and
    /// message "4hi" and removes "3:4hi", then reads "40", and the loop ends when no colon remains.
    /// </summary>
    private void ProcessResponse(string response) {
      int separator;
      while ((separator = response.IndexOf(":")) != -1) {
        var messageLength = int.Parse(response.Substring(0, separator));
        var message = response.Substring(separator + 1, messageLength);
        OnMessageReceived(message);

        response = response.Remove(0, separator + 1 + messageLength);
      }
    }

    private Task StartPolling() {
      tokenSource = new CancellationTokenSource();
      var pollingToken = tokenSource.Token;

      return Task.Factory.StartNew(() => {
        // Polls run back to back: each returns once the server answers, and the next begins
        // immediately.
        while (!pollingToken.IsCancellationRequested) {
          try {
            // A failure in a poll ends the loop, and ShutdownPolling raises the error event.
            Poll(-1);
          }
          catch (Exception ) {
            // Something bad happened...
            if (pollingToken.IsCancellationRequested) {
              // An exception raised during cancellation ends the loop without faulting the task,
              // so Close produces no error event.
              break;
            }
            throw;
          }
        }
      }, pollingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs as the loop task's continuation whether the task faulted, completed or was cancelled.
    /// </summary>
    private void ShutdownPolling(Task task) {
      try {
        if (task.Exception != null) {
          logger.Error("Error during polling!", task.Exception);
          Emit(EVENT_ERROR, new TransportException("Error during polling!", task.Exception));
        }
      }
      finally {
        // Set in finally so that Close is released even if an error listener throws.
        handleShutdown?.Set();
      }
    }

    private HttpWebRequest CreateRequest(string method = "GET", string body = null) {
      // Current UTC epoch milliseconds as 8 bytes, turned into a base-36 string so the t parameter
      // changes with time.
      var bytes = BitConverter.GetBytes((long)DateTime.UtcNow.ToEpochMilliseconds());
      var requestUri = CreateUri(options.IsSecure ? "https" : "http")
        .AddQueryParameter("t", LittleEndianConverter.ToBase36String(bytes));

      var request = WebRequest.Create(requestUri) as HttpWebRequest;
      request.Method = method;

      // Each request gets a fresh container filled from the shared options.Cookies.
      request.CookieContainer = new CookieContainer();
      if (options.Cookies.Count > 0) {
        request.CookieContainer.Add(options.Cookies);
      }

      if (!string.IsNullOrEmpty(body)) {
        // The body is written while the request is built, in the request's content encoding.
        using (var rs = request.GetRequestStream())
        using (var sw = new StreamWriter(rs, request.GetContentEncoding())) {
          sw.Write(body);
          sw.Flush();
        }
      }
      return request;
    }

    private static void EnsureStatusCode(HttpWebResponse response, HttpStatusCode statusCode) {
      // Any other status throws a plain Exception naming both codes, for example 400 and 200.
      if (response.StatusCode != statusCode) {
        throw new Exception(string.Format("The server returned status code '{0}' when status code '{1}' was expected.",
          (int)response.StatusCode,
          (int)statusCode));
      }
    }

    /// <summary>
    /// Logs the method and path, the headers sorted by name along with the Cookie header, and then
    /// the body.
    /// </summary>
    private void LogRequest(HttpWebRequest request, string body = null) {
      var uri = request.RequestUri;
      var cookie = request.CookieContainer?.GetCookieHeader(uri);

      var headers = new System.Collections.Generic.SortedDictionary<string, string>();
      request.Headers.AllKeys.ForEach(key => headers.Add(key, request.Headers[key]));
      if (!string.IsNullOrEmpty(cookie)) {
        headers.Add("Cookie", cookie);
      }

      var builder = new StringBuilder();

      builder.AppendLine(">> " + request.Method + " " + uri.PathAndQuery);
      headers.Keys.ForEach(key => builder.AppendLine(key + ": " + headers[key]));

      if (!string.IsNullOrEmpty(body)) {
        builder.AppendLine().AppendLine(body);
      }

      logger.Verbose(builder.ToString());
    }

    /// <summary>
    /// Logs the status line, the headers in response order, and the body when one is present.
    /// </summary>
    private void LogResponse(HttpWebResponse response, string body = null) {
      var builder = new StringBuilder();

      builder.AppendLine("<< " + ((int)response.StatusCode) + " " + response.StatusDescription);
      response.Headers.AllKeys.ForEach(key => builder.AppendLine(key + ": " + response.Headers[key]));

      if (!string.IsNullOrEmpty(body)) {
        builder.AppendLine().AppendLine(body);
      }

      logger.Verbose(builder.ToString());
    }
  }
}
