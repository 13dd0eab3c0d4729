// Starts the WFS stand-in: WfsServer <port> <data file> [<user> <password>]
using System;
using System.Threading;

namespace WfsServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WfsServer <port> <data file> [<user> <password>]");
                Environment.Exit(2);
            }
            using (new WfsStandIn(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : ""))
            {
                Console.WriteLine("WFS stand-in at http://127.0.0.1:" + args[0] + "/wfs");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
