/*
 * Switches a relay by sending one HTTP request per command. ActivateRelay reads the URL and
 * optional method, timeout and expected status from the command, builds the request in
 * CreateRequest, sends it synchronously and throws unless the response status equals the expected
 * one. Credentials in the URL's user-info become a Basic Authorization header and are removed from
 * the request URI. With verbose logging, the request and response are written out with the
 * Authorization value masked.
 */
using log4net;
using JallaBex.Device.API;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Net;
using System.Text;

namespace JallaBex.Device.Manager
{
    public class HttpRelayDevice : Device, IRelayDevice
    {
        public HttpRelayDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout) : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout)
        {
        }

        /// <summary>
        /// "url" is required. The defaults are GET, 5000 ms and status 200.
        /// </summary>
        public void ActivateRelay(ActivateRelayCommand command)
        {
            string url = command.GetValue<string>("url");
            string method = command.TryGetValue<string>("method", "GET");
            int timeout = command.TryGetValue<int>("timeout", 5000);
            int expectedStatus = command.TryGetValue<int>("expectedStatus", 200);

            var request = CreateRequest(url, method, timeout);

            if (logger.IsVerboseEnabled())
            {
                LogRequest(request);
            }

            // GetResponse raises a WebException for error statuses such as 4xx and 5xx before this
            // check. The using block disposes the response on every path.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (logger.IsVerboseEnabled())
                {
                    LogResponse(response);
                }
                int status = (int)response.StatusCode;
                if (status != expectedStatus)
                {
                    throw new Exception(string.Format("The server returned status code '{0}' when status code '{1}' was expected.", status, expectedStatus));
                }
            }
        }

        /// <summary>
        /// Reading relay information is not offered; every call throws.
        /// </summary>
        public void ReadRelayInfo(ReadRelayInfoCommand command)
        {
            throw new NotSupportedException();
        }

        private HttpWebRequest CreateRequest(string url, string method, int timeout)
        {
            var builder = new UriBuilder(url);
            string authorization = null;
            if (!string.IsNullOrEmpty(builder.UserName))
            {
                var credentials = string.Format("{0}:{1}", Uri.UnescapeDataString(builder.UserName), Uri.UnescapeDataString(builder.Password));
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                builder.UserName = null;
                builder.Password = null;
            }

            var request = WebRequest.Create(builder.Uri) as HttpWebRequest;
            if (authorization != null)
            {
                request.Headers.Add("Authorization", authorization);
            }
            request.Method = method;
            request.Timeout = timeout;
            return request;
        }

        private void LogRequest(HttpWebRequest request)
        {
            var uri = request.RequestUri;
            var builder = new StringBuilder();
            builder.AppendLine(">> " + request.Method + " " + uri.PathAndQuery);
            builder.AppendLine("Host: " + uri.Host);
            if (request.Headers.HasKeys())
            {
                // Header names are compared case-insensitively, and only Authorization is masked.
                request.Headers.AllKeys.ForEach(key => builder.AppendLine(key + ": " + (string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : request.Headers[key])));
            }
            string content = request.GetContent();
            if (!string.IsNullOrEmpty(content))
            {
                builder.AppendLine().Append(content);
            }
            logger.Verbose(builder.ToString());
        }

        /// <summary>
        /// Response headers are logged without masking.
        /// </summary>
        private void LogResponse(HttpWebResponse response)
        {
            var builder = new StringBuilder();
            builder.AppendLine("<< " + ((int)response.StatusCode) + " " + response.StatusDescription);
            if (response.Headers.HasKeys())
            {
                response.Headers.AllKeys.ForEach(key => builder.AppendLine(key + ": " + response.Headers[key]));
            }
            string content = response.GetContent();
            if (!string.IsNullOrEmpty(content))
            {
                builder.AppendLine().Append(content);
            }
            logger.Verbose(builder.ToString());
        }
    }
}
