// Stands in for the routing service: answers the add-in's travel boundary requests on a
// loopback port with circles (many-sided polygons) whose radius comes from the request's costs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RoutingServer
{
    public sealed class StandInRoutingServer : IDisposable
    {
        private const int Sides = 36;
        private const double MetersPerDegree = 111320;

        private static readonly Dictionary<string, double> Meters = new Dictionary<string, double>
        {
            { "Foot", 0.3048 }, { "Kilometer", 1000 }, { "Meter", 1 }, { "Mile", 1609.344 }, { "Yard", 0.9144 }
        };
        private static readonly Dictionary<string, double> Hours = new Dictionary<string, double>
        {
            { "Hour", 1 }, { "Minute", 1 / 60.0 }, { "Second", 1 / 3600.0 }, { "Millisecond", 1 / 3600000.0 }
        };
        private static readonly Dictionary<string, double> MetersPerHour = new Dictionary<string, double>
        {
            { "MilesPerHour", 1609.344 }, { "KilometersPerHour", 1000 }, { "MetersPerSecond", 3600 }
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _user;
        private readonly string _password;
        private readonly string _token;

        public StandInRoutingServer(int port, string user, string password, string token)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _user = user;
            _password = password;
            _token = token;
        }

        /// <summary>The database that the last server request asked for (null for the cloud service).</summary>
        public string LastDatabase { get; private set; }

        /// <summary>The message of the last refusal or error reply.</summary>
        public string LastError { get; private set; }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                JObject reply;
                try
                {
                    JObject request;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        request = JObject.Parse(reader.ReadToEnd());
                    }

                    reply = Answer(request, context.Response);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 400;
                    reply = Refuse(ex.Message);
                }

                var body = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(JObject request, HttpListenerResponse response)
        {
            // A server request names its database and logs in; the cloud service takes a token.
            LastDatabase = (string)request["Database"];
            bool accepted = LastDatabase != null
                ? (string)request["User"] == _user && (string)request["Password"] == _password
                : (string)request["Token"] == _token;
            if (!accepted)
            {
                response.StatusCode = 401;
                return Refuse(LastDatabase != null
                    ? $"User '{request["User"]}' is not accepted: wrong user name or password."
                    : "The access token is missing or not accepted.");
            }

            double x = (double)request["X"], y = (double)request["Y"];
            double toMeters = request["DistanceUnit"] != null
                ? Meters[(string)request["DistanceUnit"]]
                : Hours[(string)request["TimeUnit"]] * (double)request["DefaultAmbientSpeed"] * MetersPerHour[(string)request["AmbientSpeedUnit"]];
            var rings = (request["TravelDistance"] ?? request["TravelTime"])
                .Select(cost => Ring(x, y, (double)cost * toMeters)).ToList();
            // Without banding each zone leaves out its inner neighbour, so that zones don't overlap.
            bool cutOut = (string)request["BandingStyle"] == "None";
            var polygons = rings.Select((ring, i) => cutOut && i > 0
                ? $"POLYGON({ring},{Reverse(rings[i - 1])})"
                : $"POLYGON({ring})");
            return new JObject { ["boundaries"] = new JArray(polygons) };
        }

        private JObject Refuse(string message)
        {
            LastError = message;
            return new JObject { ["error"] = message };
        }

        // A counter-clockwise ring of Sides sides around (x, y) in degrees, radius in meters.
        private static string Ring(double x, double y, double radius)
        {
            double dy = radius / MetersPerDegree, dx = dy / Math.Cos(y * Math.PI / 180);
            var points = Enumerable.Range(0, Sides + 1).Select(i => 2 * Math.PI * (i % Sides) / Sides)
                .Select(a => string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R}", x + dx * Math.Cos(a), y + dy * Math.Sin(a)));
            return "(" + string.Join(",", points) + ")";
        }

        // A hole runs the other way round.
        private static string Reverse(string ring) =>
            "(" + string.Join(",", ring.Trim('(', ')').Split(',').Reverse()) + ")";
    }
}
