// Stands in for the routing service: runs the stand-in routing server alone.
using System;
using System.Threading;

namespace RoutingServer
{
    internal static class Program
    {
        // Arguments: <port> <user> <password> <token>.
        private static void Main(string[] args)
        {
            using (var server = new StandInRoutingServer(int.Parse(args[0]), args[1], args[2], args[3]))
            {
                server.Start();
                Console.WriteLine("Routing server stand-in on http://127.0.0.1:{0}/; Enter stops it.", args[0]);
                // Without a console (started in the background) it runs until killed.
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
