// Stand-in for a LORRIVEX network device: it answers the UDP datagrams that
// 016_LORRIVEXCommsDeviceScanner sends to port 8216 ("GET;", "GET;MAC:<mac>" and
// "SET;IFMAC=<mac>;NAME=VALUE;...") from its own parameter table, and logs each datagram.
// Usage: mono LorrivexDevice.exe [address, default 127.0.0.1] [MAC as 12 hex digits]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LorrivexDevice
{
    public static class Program
    {
        // Bit i of a restricted parameter stands for entry i of its table (as the scanner decodes it).
        static readonly Dictionary<string, string[]> Restricted = new Dictionary<string, string[]>
        {
            { "RSTYPE", new[] { "RS232", "RS485", "Modem" } },
            { "RSBAUD", new[] { "9600", "19200", "38400", "57600" } },
        };

        static readonly string[] ReadOnly = { "SN", "AN", "TYPE", "MODEL", "FW", "HW", "DATETIME" };

        public static int Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            string mac = (args.Length > 1 ? args[1] : "00A0C4E1F203").Replace(":", "").ToUpperInvariant();
            // Name -> value in the device's own form; restricted values as 4 hex digits "KKCC"
            // (mask of supported options, current option).
            var state = new Dictionary<string, string>
            {
                { "IP", address.ToString() }, { "SNM", "255.0.0.0" }, { "GTW", "0.0.0.0" }, { "DHCPON", "0" },
                { "NETNAME", "LORRIVEX-" + mac.Substring(6) }, { "TCPPORT", "8000" },
                { "RSTYPE", "0702" }, { "RSBAUD", "0F04" }, { "PROT", "0701" }, { "ADR", "001" },
                { "SN", "1000" + mac.Substring(8) }, { "AN", "6100" }, { "TYPE", "Terminal" }, { "MODEL", "6100" },
                { "FW", "11.80" }, { "HW", "2.0" },
            };

            using (var socket = new UdpClient(new IPEndPoint(address, 8216)))
            {
                Console.WriteLine("LORRIVEX device stand-in, MAC {0}, listening on {1}:8216", mac, address);
                while (true)
                {
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    string request = Encoding.ASCII.GetString(socket.Receive(ref sender));
                    Console.WriteLine("{0} <- {1}", sender, request);
                    string reply = null;
                    if (request == "GET;" || request.Equals("GET;MAC:" + mac, StringComparison.OrdinalIgnoreCase))
                    {
                        state["DATETIME"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        reply = "#GET;IFMAC:" + mac + ";" + string.Concat(state.Select(p =>
                            p.Key + (ReadOnly.Contains(p.Key) ? ":" : "=") + p.Value + ";"));
                    }
                    else if (request.StartsWith("SET;IFMAC=" + mac + ";", StringComparison.OrdinalIgnoreCase))
                    {
                        reply = "#SET;MAC=" + mac + ";";
                        foreach (string pair in request.Substring(("SET;IFMAC=" + mac + ";").Length).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int separator = pair.IndexOf('=');
                            string name = separator > 0 ? pair.Substring(0, separator) : pair;
                            string value = separator > 0 ? pair.Substring(separator + 1) : "";
                            reply += name + "=" + Set(state, name, value) + ";";
                        }
                    }
                    if (reply != null)
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                        socket.Send(bytes, bytes.Length, sender);
                        Console.WriteLine("{0} -> {1}", sender, reply);
                    }
                }
            }
        }

        // Device codes: 0 ok, -1 unknown, -2 read-only, -4 invalid value.
        static int Set(Dictionary<string, string> state, string name, string value)
        {
            if (!state.ContainsKey(name))
                return -1;
            if (ReadOnly.Contains(name))
                return -2;
            if (Restricted.ContainsKey(name))
            {
                // The scanner sends the option as its decimal bit value, e.g. 38400 -> "4".
                int bit, supported = Convert.ToInt32(state[name].Substring(0, 2), 16);
                if (!int.TryParse(value, out bit) || bit <= 0 || (bit & (bit - 1)) != 0 || (bit & supported) == 0)
                    return -4;
                value = state[name].Substring(0, 2) + bit.ToString("X2");
            }
            state[name] = value;
            return 0;
        }
    }
}
