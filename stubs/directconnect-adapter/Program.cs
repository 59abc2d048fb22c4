// Starts the DirectConnect adapter stand-in (see DirectConnectAdapter.cs):
// JallaBex.DirectConnect.StandIn.exe [--port 8238] [--password LORRIVEX] [--version 2.1.6] [--site-key KEY] [--control PORT]
// Control lines (stdin, or one line per connection to the control port): see DirectConnectAdapter.Execute.
using System;

namespace JallaBex.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = DirectConnectAdapter.DefaultPort, control = 0;
            string password = "LORRIVEX", version = "2.1.6", siteKey = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--password") password = args[i + 1];
                if (args[i] == "--version") version = args[i + 1];
                if (args[i] == "--site-key") siteKey = args[i + 1];
                if (args[i] == "--control") control = int.Parse(args[i + 1]);
            }

            var adapter = new DirectConnectAdapter(port, password, version) { Log = Console.Out };
            adapter.SiteKey = siteKey ?? adapter.SiteKey;
            adapter.Start();
            Console.WriteLine("DirectConnect adapter stand-in listening on 127.0.0.1:" + adapter.Port + (control != 0 ? ", control on 127.0.0.1:" + control : ""));
            PelnorexJsonServer.RunControl(adapter.Execute, control);
        }
    }
}
