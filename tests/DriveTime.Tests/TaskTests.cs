using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DriveTimeApi.Model;
using DriveTimeApi.Service;
using MapInfo.AddIns.Common;
using MapInfo.Data;
using MapInfo.Engine;
using MapInfo.Types.Data;
using Xunit;

namespace DriveTime.Tests
{
    public class TaskTests : IDisposable
    {
        /// <summary>
        /// Two fill styles, one per travel cost. Their values only need to differ so the tests can
        /// tell which cost each region got.
        /// </summary>
        private const string Style1 = "Pen (1, 2, 0) Brush (2, 542100, 16777215)", Style2 = "Pen (1, 2, 0) Brush (2, 1234, 16777215)";
        private readonly RoutingServerFixture _server = new RoutingServerFixture();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<string> _log = new List<string>();
        private readonly List<string> _callbacks = new List<string>();

        public TaskTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Creates a NativeX table with a 10-character StoreId and a 30-character Town, with one
        /// point feature per tuple. The random file name keeps several input tables apart in one
        /// folder.
        /// </summary>
        private string InputTable(params (string Id, string Town, double X, double Y)[] points)
        {
            var path = Path.Combine(_folder, Path.GetRandomFileName() + ".tab");
            var table = Session.Current.Catalog.CreateTable(path, DataFormat.NativeX,
                new[] { new Column("StoreId", MIDbType.Char, 10), new Column("Town", MIDbType.Char, 30) });
            foreach (var point in points)
            {
                // Invariant formatting keeps the decimal separator a dot whatever the current
                // culture is.
                var feature = new Feature(table) { Geometry = FormattableString.Invariant($"POINT ({point.X} {point.Y})") };
                feature["StoreId"] = point.Id;
                feature["Town"] = point.Town;
                table.InsertFeature(feature);
            }
            return path;
        }

        private DriveTimeTaskInput Input(string inputPath, params double[] minutes)
        {
            var param = new DriveTimeByTimeApiParam { TimeUnit = TimeUnit.Minute, DefaultAmbientSpeed = 30, AmbientSpeedUnit = SpeedUnit.MilesPerHour };
            param.TravelTime.AddRange(minutes);
            // Takes as many styles as there are costs: one cost gets Style1, and two costs get
            // Style1 and Style2.
            param.Styles.AddRange(new[] { Style1, Style2 }.Take(minutes.Length));
            // Only the driving database, roads, is named; the walking one is null. The three
            // output commands do nothing, and the test compares them by identity with the task's
            // actions.
            var input = new DriveTimeTaskInput
            {
                ApiParam = param,
                Service = new DriveTimeService(_ => new ApiAuth { Username = RoutingServerFixture.User, Password = RoutingServerFixture.Password },
                    "server", ServiceType.ProServer, _server.Url, "roads", null),
                InputTablePath = inputPath,
                OutputTablePath = Path.Combine(_folder, "out.tab"),
                OutputTableFormat = DataFormat.NativeX,
                UniqueId1 = "StoreId",
                DriveTimeType = "DT",
                ProcessOutputCommand = new DelegateCommand(o => { }),
                CommitOutputCommand = new DelegateCommand(o => { }),
                RevertOutputCommand = new DelegateCommand(o => { })
            };
            // Town is copied from each input row onto its regions and keeps its width of 30.
            input.OptionalOutFields.Add("Town");
            return input;
        }

        /// <summary>
        /// The started and completed callbacks both append to _callbacks and log lines go to _log.
        /// The last delegate answers whether the service is authorized.
        /// </summary>
        private CreateDriveTimeTask Task(DriveTimeTaskInput input, bool authorized = true) =>
            new CreateDriveTimeTask(input, _callbacks.Add, _callbacks.Add, _log.Add, service => authorized);

        private Feature[] Output(DriveTimeTaskInput input) => Session.Current.Catalog.OpenTable(input.OutputTablePath).Features.ToArray();

        [Fact]
        public void Run_WritesOneStyledRegionPerPointAndCost()
        {
            var input = Input(InputTable(("S1", "Leeds", -1.5, 53.8), ("S2", "York", -1.08, 53.96)), 5, 10);
            var task = Task(input);
            task.Run();

            var output = Session.Current.Catalog.OpenTable(input.OutputTablePath);
            var columns = output.TableInfo.Columns.ToDictionary(c => c.Alias);
            // regionid is the StoreId width of 10 plus 20, and it holds the id, an underscore and
            // the cost, as in S1_5.
            Assert.Equal(10 + 20, columns["regionid"].Width);
            Assert.Equal(MIDbType.Float, columns["value"].DataType);
            Assert.Equal(30, columns["Town"].Width);

            var regions = output.Features.ToArray();
            // Regions come point by point and, within each point, in cost order.
            Assert.Equal(new[] { "S1_5", "S1_10", "S2_5", "S2_10" }, regions.Select(r => r["regionid"]));
            Assert.Equal(new[] { "Leeds", "Leeds", "York", "York" }, regions.Select(r => r["Town"]));
            Assert.All(regions, r => Assert.Equal(new object[] { "Minute", "DT" }, new[] { r["unit"], r["type"] }));
            // value is read back as text and parsed with the invariant culture.
            Assert.Equal(new[] { 5.0, 10, 5, 10 }, regions.Select(r => double.Parse((string)r["value"], CultureInfo.InvariantCulture)));
            // Styles follow the cost index and restart for each point.
            Assert.Equal(new[] { Style1, Style2, Style1, Style2 }, regions.Select(r => r.Style.ToString()));
            Assert.All(regions, r => Assert.StartsWith("POLYGON", r.Geometry));

            // Started and completed both get "in;out;inGuid;outGuid", which the map action takes too.
            Assert.Equal(2, _callbacks.Count);
            Assert.Equal(_callbacks[0], _callbacks[1]);
            Assert.Equal(new[] { input.InputTablePath, input.OutputTablePath }, _callbacks[0].Split(';').Take(2));
            // There are four distinct parts: the two paths and two further values that differ from
            // each other and from the paths.
            Assert.Equal(4, _callbacks[0].Split(';').Distinct().Count());
            // There are three actions: process takes the callback string, and commit and revert
            // take the output path.
            Assert.Equal(new object[] { _callbacks[0], input.OutputTablePath, input.OutputTablePath }, task.Actions.Select(a => a.Parameter));
            Assert.Equal(new[] { input.ProcessOutputCommand, input.CommitOutputCommand, input.RevertOutputCommand }, task.Actions.Select(a => a.Command));
        }

        [Fact]
        public void Run_AppendsToTheOutputAndDeletesATemporaryInput()
        {
            var first = Input(InputTable(("S1", "Leeds", -1.5, 53.8)), 5);
            Task(first).Run();
            var second = Input(InputTable(("S2", "York", -1.08, 53.96)), 5);
            // Append adds to the existing out.tab instead of replacing it. DeleteInputTable
            // removes only this run's input afterwards, so the first input survives.
            second.Append = true;
            second.DeleteInputTable = true;
            Task(second).Run();

            Assert.Equal(new[] { "S1_5", "S2_5" }, Output(second).Select(r => r["regionid"]));
            Assert.True(File.Exists(first.InputTablePath));
            Assert.False(File.Exists(second.InputTablePath));
        }

        [Fact]
        public void Run_RefusedByTheValidator_WritesNothingAndLogsWhy()
        {
            var input = Input(InputTable(("S1", "Leeds", -1.5, 53.8)), 5);
            // Passing false makes the authorization delegate refuse the service.
            Task(input, false).Run();

            Assert.False(File.Exists(input.OutputTablePath));
            Assert.Empty(_callbacks);
            // The single log line names the service by its description, "server".
            Assert.Contains("server", Assert.Single(_log));
        }
    }
}
