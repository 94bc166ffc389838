// Starts the stand-in of the platform's servers: Platform.exe [port], 5180 when not given.
using System;
using System.Threading;

namespace Platform
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5180;
            using (var server = new PlatformServer(port))
            {
                server.Start();
                Console.WriteLine($"Platform stand-in listening on http://localhost:{port}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
