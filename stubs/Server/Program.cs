// Stand-in for the SOLRIMEX data server as a program: serves DataServer on a loopback port with
// the data file given on the command line until Ctrl+C. From the repository root:
//   mono stubs/Server/bin/Debug/net48/SOLRIMEX.Server.exe 8085 stubs/Server/data.json
using System;
using System.Threading;

namespace SOLRIMEX.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: SOLRIMEX.Server.exe <port> <data.json>");
                return 1;
            }
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            using (var server = new DataServer(args[1], port))
            {
                server.Start();
                Console.WriteLine("SOLRIMEX data server listening on " + server.BaseUrl + " with " + server.DataFile);
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
