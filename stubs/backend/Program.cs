// Starts the back-end stand-in (see Backend.cs): JallaBex.Backend.StandIn.exe [--port N] [--state FILE]
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace JallaBex.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = 8090;
            JObject state = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--state") state = JObject.Parse(File.ReadAllText(args[i + 1]));
            }

            var backend = new Backend(port, state) { Log = Console.Out };
            backend.Start();
            Console.WriteLine("Back-end stand-in listening on " + backend.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
