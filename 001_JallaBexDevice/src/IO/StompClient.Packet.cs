using JallaBex.Support;

using System;
using System.Collections.Generic;
using System.IO;

namespace JallaBex.Device.IO
{
    public partial class StompClient
    {
        protected sealed partial class Packet
        {
            /// <summary>
            /// Reads a frame as Send writes it: the command line, "key:value" header lines up to a
            /// blank line, then the body up to the NUL. Line ends may be LF or CRLF.
            /// </summary>
            public static Packet Parse(string frame)
            {
                var reader = new StringReader(frame);
                string command = reader.ReadLine();
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    int colon = line.IndexOf(':');
                    headers.Put(line.Substring(0, colon), line.Substring(colon + 1));
                }

                string body = reader.ReadToEnd();
                int end = body.IndexOf('\0');

                return new Packet(command, end >= 0 ? body.Substring(0, end) : body, headers);
            }
        }
    }
}
