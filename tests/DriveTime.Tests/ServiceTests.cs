using System;
using System.Globalization;
using System.Linq;
using DriveTime.Properties;
using DriveTimeApi.Model;
using DriveTimeApi.Service;
using RoutingServer;
using Xunit;

namespace DriveTime.Tests
{
    public class ServiceTests : IDisposable
    {
        private const string User = RoutingServerFixture.User, Password = RoutingServerFixture.Password, Token = RoutingServerFixture.Token;
        /// <summary>
        /// Kept so that Dispose can restore the real cloud address in the shared settings.
        /// </summary>
        private readonly string _cloudUrl = Settings.Default.DT_LIAPI_URL;
        private readonly RoutingServerFixture _fixture = new RoutingServerFixture();
        private readonly StandInRoutingServer _server;
        private readonly string _url;

        public ServiceTests()
        {
            _server = _fixture.Server;
            _url = _fixture.Url;
            Settings.Default.DT_LIAPI_URL = _url;
        }

        public void Dispose()
        {
            Settings.Default.DT_LIAPI_URL = _cloudUrl;
            _fixture.Dispose();
        }

        /// <summary>
        /// The cloud service signs in with an access token only; Cloud(null) produces a request
        /// without one.
        /// </summary>
        private static DriveTimeService Cloud(string token) =>
            new DriveTimeService(_ => new ApiAuth { AccessToken = token }, "cloud", ServiceType.LitreApi);

        /// <summary>
        /// The server service signs in with user and password. The last two arguments are the
        /// databases for driving and walking requests, as ServerRequest_ReachesTheModesDatabase
        /// checks.
        /// </summary>
        private DriveTimeService Server(string password) =>
            new DriveTimeService(_ => new ApiAuth { Username = User, Password = password }, "server", ServiceType.ProServer, _url, "roads", "paths");

        // The farthest vertex of the outer ring from the point, in degrees.
        private static double Radius(string wkt, double x, double y) =>
            wkt.Substring(9, wkt.IndexOf(')') - 9).Split(',')
                .Select(p => p.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Max(p => Math.Sqrt((p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y)));

        [Fact]
        public void TimeRequest_GivesOnePolygonPerCost_SizedByCostAndUnit()
        {
            // At a fixed 30 km/h, costs of 5, 10 and 30 minutes must give radii in the ratio
            // 1:2:6. The same numbers read as hours must give 60 times the radius.
            var param = new DriveTimeByTimeApiParam { TimeUnit = TimeUnit.Minute, DefaultAmbientSpeed = 30, AmbientSpeedUnit = SpeedUnit.KilometersPerHour };
            param.TravelTime.AddRange(new[] { 5.0, 10.0, 30.0 });
            var minutes = Cloud(Token).GetTravelBoundaries(2.35, 48.85, param);
            param.TimeUnit = TimeUnit.Hour;
            var hours = Cloud(Token).GetTravelBoundaries(2.35, 48.85, param);

            Assert.Equal(3, minutes.Count);
            for (int i = 0; i < 3; i++)
            {
                double radius = Radius(minutes[i], 2.35, 48.85);
                Assert.Equal(param.TravelTime[i] / param.TravelTime[0], radius / Radius(minutes[0], 2.35, 48.85), 6);
                // The 6 is the number of decimal places xUnit compares for doubles.
                Assert.Equal(60, Radius(hours[i], 2.35, 48.85) / radius, 6);
            }
        }

        [Fact]
        public void DistanceRequest_GivesOnePolygonPerCost_SizedByCostAndUnit_BandedAsAsked()
        {
            var param = new DriveTimeByDistanceApiParam { DistanceUnit = DistanceUnit.Kilometer, BandingStyle = BandingStyle.None };
            param.TravelDistance.AddRange(new[] { 1.0, 2.0, 4.0 });
            var km = Server(Password).GetTravelBoundaries(-74, 40, param);
            param.DistanceUnit = DistanceUnit.Mile;
            param.BandingStyle = BandingStyle.Propagated;
            var miles = Server(Password).GetTravelBoundaries(-74, 40, param);

            Assert.Equal(3, km.Count);
            for (int i = 0; i < 3; i++)
            {
                double radius = Radius(km[i], -74, 40);
                Assert.Equal(param.TravelDistance[i] / param.TravelDistance[0], radius / Radius(km[0], -74, 40), 6);
                // One mile is 1.609344 km, so each mile radius is that many times the matching
                // kilometre radius.
                Assert.Equal(1.609344, Radius(miles[i], -74, 40) / radius, 6);
            }

            // Without banding every zone but the first has its inner neighbour cut out.
            Assert.Equal(new[] { false, true, true }, km.Select(w => w.Contains("),(")));
            // Propagated banding returns whole shapes with no inner ring.
            Assert.DoesNotContain(miles, w => w.Contains("),("));
        }

        [Theory]
        [InlineData(CommuteMode.Walking, "paths")]
        [InlineData(CommuteMode.Driving, "roads")]
        public void ServerRequest_ReachesTheModesDatabase(CommuteMode mode, string database)
        {
            var param = new DriveTimeByDistanceApiParam { CommuteMode = mode };
            param.TravelDistance.Add(1);
            Server(Password).GetTravelBoundaries(0, 0, param);
            Assert.Equal(database, _server.LastDatabase);
        }

        [Fact]
        public void WrongPasswordOrMissingToken_IsRefusedWithTheServiceMessage()
        {
            var param = new DriveTimeByDistanceApiParam();
            param.TravelDistance.Add(1);
            foreach (var service in new[] { Server("wrong"), Cloud(null) })
            {
                var ex = Assert.Throws<InvalidOperationException>(() => service.GetTravelBoundaries(0, 0, param));
                Assert.NotNull(_server.LastError);
                Assert.Equal(_server.LastError, ex.Message);
            }
        }
    }
}
