// Stand-in for the backend and sign-in server (the real ones can't be had here): the command-line host; runs until Ctrl+C.
using System;
using System.Threading;

namespace BackendStandIn
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            var port = 5080;
            var account = "player";
            for (var i = 0; i < args.Length; i += 2)
            {
                var value = i + 1 < args.Length ? args[i + 1] : "";
                if (args[i] == "--port" && int.TryParse(value, out var p) && p >= 0 && p <= 65535)
                {
                    port = p;
                }
                else if (args[i] == "--account" && value.Length > 0)
                {
                    account = value;
                }
                else
                {
                    Console.Error.WriteLine($"Unknown or incomplete argument: {args[i]}");
                    Console.Error.WriteLine("Usage: Backend [--port 5080] [--account player]");
                    return 2;
                }
            }

            using var server = BackendServer.Start(port, account);
            using var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            Console.WriteLine($"Backend stand-in on {server.BaseUrl} (sign-in account \"{account}\")");
            stopped.Wait();
            return 0;
        }
    }
}
