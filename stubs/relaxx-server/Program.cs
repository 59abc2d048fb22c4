// Starts the Relaxx locker server stand-in (see RelaxxServer.cs):
// JallaBex.Relaxx.StandIn.exe [--port 8237] [--password LORRIVEX] [--group NAME ...] [--control PORT]
// Control lines (stdin, or one line per connection to the control port): see RelaxxServer.Execute.
using System;
using System.Collections.Generic;

namespace JallaBex.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = RelaxxServer.DefaultPort, control = 0;
            var password = "LORRIVEX";
            var groups = new List<string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--password") password = args[i + 1];
                if (args[i] == "--group") groups.Add(args[i + 1]);
                if (args[i] == "--control") control = int.Parse(args[i + 1]);
            }
            if (groups.Count == 0)
                groups.Add("Members");

            var server = new RelaxxServer(port, password, groups.ToArray()) { Log = Console.Out };
            server.Start();
            Console.WriteLine("Relaxx server stand-in listening on 127.0.0.1:" + server.Port + (control != 0 ? ", control on 127.0.0.1:" + control : ""));
            PelnorexJsonServer.RunControl(server.Execute, control);
        }
    }
}
