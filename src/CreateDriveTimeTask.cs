/*
 * Asks the routing service for travel boundaries around each point of the input table and writes
 * them as regions into the output table. Run checks the service with the auth validator, then
 * calls the started callback, writes the regions, drops the input table if asked, calls the
 * completed callback and logs the region count. WriteRegions reads the costs, unit and styles from
 * the request parameters, then opens the output table (or creates it) before looping over the
 * input features. On any exception Run logs the failure and rethrows, so the completed callback
 * only runs after a full success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DriveTime.Properties;
using DriveTimeApi.Model;
using DriveTimeApi.Service;
using MapInfo.Data;
using MapInfo.Engine;
using MapInfo.Styles;
using MapInfo.Types;

namespace DriveTime
{
    /// <summary>
    /// The background work behind Process: asks the routing service for the travel boundaries
    /// around every point of the input table and writes them, one region per point and cost,
    /// into the output table.
    /// </summary>
    public sealed class CreateDriveTimeTask : ITask
    {
        #region Private Fields

        /// <summary>
        /// Accepts only a single point such as "point ( -73.9 40.7 )", ignoring case and extra
        /// spaces; groups 1 and 2 are the first and second coordinate. Any other geometry fails to
        /// match, and that feature is skipped.
        /// </summary>
        private static readonly Regex PointWkt = new Regex(@"^\s*POINT\s*\(\s*(\S+)\s+(\S+)\s*\)\s*$", RegexOptions.IgnoreCase);

        private readonly DriveTimeTaskInput _input;
        private readonly Action<string> _started;
        private readonly Action<string> _completed;
        private readonly Action<string> _log;
        /// <summary>
        /// Called once at the start of Run with the input's service; false ends the run before any
        /// table is opened or any callback but the log is made.
        /// </summary>
        private readonly Func<DriveTimeService, bool> _authValidator;

        #endregion

        #region Construction

        public CreateDriveTimeTask(DriveTimeTaskInput input, Action<string> started, Action<string> completed, Action<string> log, Func<DriveTimeService, bool> authValidator)
        {
            _input = input;
            _started = started;
            _completed = completed;
            _log = log;
            _authValidator = authValidator;

            // The panel's callbacks and these actions all take "in;out;inGuid;outGuid", the guids
            // naming this run's locks on the two tables.
            TaskInfo = string.Join(";", input.InputTablePath, input.OutputTablePath, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
            // Map Output gets the whole TaskInfo string, while Commit and Revert get only the
            // output table path.
            Actions = new[]
            {
                new TaskAction { Caption = Resources.Task_Action_Map_Output, Command = input.ProcessOutputCommand, Parameter = TaskInfo },
                new TaskAction { Caption = Resources.Task_Action_Commit, Command = input.CommitOutputCommand, Parameter = input.OutputTablePath },
                new TaskAction { Caption = Resources.Task_Action_Revert, Command = input.RevertOutputCommand, Parameter = input.OutputTablePath }
            };
        }

        #endregion

        #region ITask

        public string Name => $"{Resources.CreateDriveTimeButton_Caption_Text}: {_input.OriginalInputTableAlias}";

        public IEnumerable<TaskAction> Actions { get; }

        public void Run()
        {
            // When the validator refuses, only the log runs; neither started nor completed is
            // called.
            if (!_authValidator(_input.Service))
            {
                // A null service gives an empty description in the message rather than an
                // exception.
                _log(string.Format(Resources.CreateDriveTimeTask_NotAuthorized_Message, _input.Service?.Description));
                return;
            }

            try
            {
                // Started is raised before any work; if WriteRegions or the drop throws, completed
                // is never raised and the exception reaches the caller after being logged.
                _started(TaskInfo);
                var count = WriteRegions();
                // WriteRegions has already closed the input table in its finally block, so the
                // table is closed when it is dropped.
                if (_input.DeleteInputTable)
                {
                    MapInfoDataAccessLibraryHelper.DropTable(_input.InputTablePath);
                }
                _completed(TaskInfo);
                _log(string.Format(Resources.CreateDriveTimeTask_Done_Message, count, _input.OutputTablePath));
            }
            catch (Exception e)
            {
                _log(string.Format(Resources.CreateDriveTimeTask_Failed_Message, e.Message));
                throw;
            }
        }

        #endregion

        #region Private Methods

        private string TaskInfo { get; }

        private int WriteRegions()
        {
            var param = _input.ApiParam;
            var byDistance = param as DriveTimeByDistanceApiParam;
            // The parameters must be one of the two subclasses: by distance gives TravelDistance
            // and DistanceUnit, otherwise the cast to by time gives TravelTime and TimeUnit.
            var costs = byDistance != null ? byDistance.TravelDistance : ((DriveTimeByTimeApiParam)param).TravelTime;
            var unit = byDistance != null ? byDistance.DistanceUnit.ToString() : ((DriveTimeByTimeApiParam)param).TimeUnit.ToString();
            // Each MapBasic clause is parsed and only its area style is kept; styles[i] goes with
            // costs[i], so Styles needs at least one entry per cost.
            var styles = param.Styles.Select(s => ((CompositeStyle)new StyleFactory().FromMBString(s)).AreaStyle).ToArray();

            var inputTable = Session.Current.Catalog.OpenTable(_input.InputTablePath);
            Table outputTable = null;
            try
            {
                var inputColumns = inputTable.TableInfo.Columns;
                // First throws if no input column has the alias UniqueId1, so the run fails before
                // any region is written.
                var uniqueIdColumn = inputColumns.First(c => c.Alias == _input.UniqueId1);
                // UniqueId2 goes with the optional fields: all are copied with their source type.
                var copied = new[] { _input.UniqueId2 }.Concat(_input.OptionalOutFields)
                    .Where(name => name != null).Distinct()
                    .Select(name => inputColumns.First(c => c.Alias == name)).ToArray();

                // An existing table is reused only in append mode; otherwise a new table is
                // created at the output path.
                if (_input.Append && File.Exists(_input.OutputTablePath))
                {
                    outputTable = Session.Current.Catalog.OpenTable(_input.OutputTablePath);
                }
                else
                {
                    // The four fixed columns come first, then each copied column with its source
                    // type and width; for example, a unique id of width 10 gives a regionid of
                    // width 30.
                    var columns = new List<Column>
                    {
                        // Room for "_<cost>" after the unique id.
                        new Column("regionid", MIDbType.Char, uniqueIdColumn.Width + 20),
                        new Column("unit", MIDbType.Char, 50),
                        new Column("value", MIDbType.Float, 8),
                        new Column("type", MIDbType.Char, 2)
                    };
                    columns.AddRange(copied.Select(c => new Column(c.Alias, c.DataType, c.Width)));
                    outputTable = Session.Current.Catalog.CreateTable(_input.OutputTablePath, _input.OutputTableFormat, columns);
                }

                var count = 0;
                foreach (var point in inputTable.Features)
                {
                    // A null geometry becomes an empty string, which cannot match, so that feature
                    // is skipped without a service call.
                    var match = PointWkt.Match(point.Geometry ?? string.Empty);
                    if (!match.Success)
                    {
                        continue;
                    }
                    // One service call per point. The coordinates are parsed with the invariant
                    // culture, so "." is always the decimal separator.
                    var boundaries = _input.Service.GetTravelBoundaries(
                        double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                        double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                        param);
                    // The boundaries come back in cost order, so boundaries[i] belongs to
                    // costs[i]. A reply with fewer boundaries than costs throws here.
                    for (var i = 0; i < costs.Count; i++)
                    {
                        var region = new Feature(outputTable) { Geometry = boundaries[i], Style = styles[i] };
                        // For example, unique id "A12" with cost 2.5 gives "A12_2.5"; the cost is
                        // written with the invariant culture.
                        region["regionid"] = $"{point[uniqueIdColumn.Alias]}_{costs[i].ToString(CultureInfo.InvariantCulture)}";
                        region["unit"] = unit;
                        region["value"] = costs[i];
                        region["type"] = _input.DriveTimeType;
                        foreach (var column in copied)
                        {
                            region[column.Alias] = point[column.Alias];
                        }
                        outputTable.InsertFeature(region);
                        // The count is of regions, not points: 3 points with 2 costs give 6.
                        count++;
                    }
                }
                return count;
            }
            finally
            {
                // Both tables are closed whether the loop succeeds or throws; outputTable is still
                // null if opening or creating it failed.
                inputTable.Close();
                outputTable?.Close();
            }
        }

        #endregion
    }
}
