// Stand-in, not the real services: one small program that plays the three servers the agent talks to,
// for the example and the tests. The licence / client registration service always refuses; the event
// snapshot API stores what it receives; the tracepoint feed serves the set written in a JSON file.
using System;
using System.Threading;

namespace CalnoLixServer
{
    public class Program
    {
        /// <summary>
        /// Arguments: http-port grpc-port breakpoints.json snapshot-dir
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: CalnoLixServer <http-port> <grpc-port> <breakpoints.json> <snapshot-dir>");
                Environment.Exit(2);
            }
            StandIn.Start(int.Parse(args[0]), int.Parse(args[1]), args[2], args[3]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
