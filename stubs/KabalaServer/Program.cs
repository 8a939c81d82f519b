// Stand-in for the kabala cloud server, which can't be had; written from the client's calls.
// Usage: KabalaServer.exe PORT DATADIR
using System;
using System.Threading;

namespace KabalaServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: KabalaServer.exe PORT DATADIR");
                return 2;
            }
            var server = new Server(port, args[1]);
            server.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
