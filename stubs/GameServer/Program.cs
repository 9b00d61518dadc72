// Stand-in for BrasaVia's game servers: runs the stand-in alone until it is killed.
//     dotnet run --project stubs/GameServer -- --port N     (HTTP on N, zone on N+1, chat on N+2; 0 or none: free ports)
using System;
using System.Globalization;
using System.Threading;

namespace BrasaVia.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    if (!int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port < 0 || port > 65533)
                    {
                        Console.Error.WriteLine("GameServer: --port expects a number between 0 and 65533.");
                        return 2;
                    }
                }
                else if (args[i] == "--help" || args[i] == "-h")
                {
                    Console.WriteLine("usage: GameServer [--port N]   (HTTP on N, zone on N+1, chat on N+2; 0: free ports)");
                    return 0;
                }
            }

            var server = new GameServer();
            server.Start(port);
            Console.WriteLine($"GameServer (stand-in) HTTP {server.HttpUrl}/  zone {server.Host}:{server.ZonePort}  chat {server.Host}:{server.ChatPort}");
            Console.Out.Flush();

            var done = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, __) => done.Set();
            done.Wait();
            server.Stop();
            return 0;
        }
    }
}
