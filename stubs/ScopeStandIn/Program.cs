// ScopeStandIn: a plain stand-in for a Zalrotor oscilloscope, which is a device and is not rebuilt.
// It serves HiSLIP on 127.0.0.1 and answers the drivers' SCPI for the model given at its start,
// computing every answer from its own settings and signals.
// Start: ScopeStandIn.exe <model> [port]
using System;
using System.Threading;

namespace ScopeStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: ScopeStandIn.exe <model> [port]   e.g. \"TDS 3054B\" 4880");
                return 2;
            }
            HislipServer server;
            try
            {
                server = new HislipServer(args[0], args.Length == 2 ? int.Parse(args[1]) : 4880);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine(server.ResourceName);
            Console.WriteLine(server.Scope.Identification);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
