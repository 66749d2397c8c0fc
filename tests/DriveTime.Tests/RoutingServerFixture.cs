using System;
using System.Net;
using System.Net.Sockets;
using RoutingServer;

namespace DriveTime.Tests
{
    /// <summary>The stand-in routing server on a free loopback port, for one test.</summary>
    public sealed class RoutingServerFixture : IDisposable
    {
        public const string User = "ann", Password = "secret", Token = "abc123";
        private readonly StandInRoutingServer _server;

        public RoutingServerFixture()
        {
            // Port 0 lets the operating system pick a free port, which is read back and released
            // so the server can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _server = new StandInRoutingServer(port, User, Password, Token);
            _server.Start();
        }

        public string Url { get; }

        public StandInRoutingServer Server => _server;

        public void Dispose() => _server.Dispose();
    }
}
