/*
 * Helpers for HttpWebRequest and HttpWebResponse that read bodies as text, pick an encoding from
 * the headers and make GetResponseAsync cancellable.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JallaBex.Support
{
	public static class WebExtensions
	{
		public static string GetContent(this HttpWebRequest request)
		{
			string content = null;

			// GET and HEAD requests carry no body, so null is returned without opening the stream.
			if (request.Method != "GET" && request.Method != "HEAD")
			{
				using (Stream stream = request.GetRequestStream())
					if (stream.CanRead)
						using (var reader = new StreamReader(stream, request.GetContentEncoding()))
							content = reader.ReadToEnd();
			}

			return content;
		}

		public static string GetContent(this HttpWebResponse response)
		{
			string content = null;

			if (response.Method != "HEAD")
			{
				using (Stream stream = response.GetResponseStream())
					if (stream.CanRead)
						using (var reader = new StreamReader(stream, response.GetContentEncoding()))
							content = reader.ReadToEnd();
			}

			return content;
		}

		public static Encoding GetContentEncoding(this HttpWebRequest request)
		{
			// The Content-Encoding header is used as the encoding name, defaulting to UTF-8. A
			// name that Encoding does not recognise makes GetEncoding throw.
			return Encoding.GetEncoding(request.Headers[HttpRequestHeader.ContentEncoding] ?? "UTF-8");
		}

		public static Encoding GetContentEncoding(this HttpWebResponse response)
		{
			return Encoding.GetEncoding(response.Headers[HttpResponseHeader.ContentEncoding] ?? "UTF-8");
		}

		public static async Task<WebResponse> GetResponseAsync(this HttpWebRequest request, CancellationToken cancellationToken)
		{
			// A cancel aborts the pending request. Disposing the registration afterwards stops
			// later cancels from aborting it.
			using (cancellationToken.Register(request.Abort, useSynchronizationContext: false))
			{
				try
				{
					return await request.GetResponseAsync();
				}
				catch (WebException ex)
				{
					// The abort surfaces as a WebException, which is turned into an
					// OperationCanceledException for this token.
					if (cancellationToken.IsCancellationRequested)
						throw new OperationCanceledException(ex.Message, ex, cancellationToken);

					throw;
				}
			}
		}
	}
}
