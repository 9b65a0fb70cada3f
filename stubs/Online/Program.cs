// Starts the stand-ins for the game's servers on 127.0.0.1 until Ctrl+C:
//   dotnet run --project stubs/Online -- --port 5080
using System;
using System.Threading;

namespace ZaltaRel.Online
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port" && !int.TryParse(args[i + 1], out port))
                {
                    Console.Error.WriteLine("usage : ZaltaRel.Online [--port N]");
                    return 2;
                }
            var servers = new OnlineServers();
            servers.Start(port);
            Console.WriteLine($"Comptes (-rdAmis) : {servers.AccountEndpoint}");
            Console.WriteLine($"Salons            : {servers.SalonEndpoint}");
            Console.WriteLine($"Relais UDP        : {servers.RelayAddress}");
            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            servers.Stop();
            return 0;
        }
    }
}
