/*
 * A plain holder with no logic of its own: the panel fills the settable properties and the task
 * reads them back, so nothing here checks that paths, aliases, the service or the commands are
 * set.
 */
using System.Collections.Generic;
using System.Windows.Input;
using DriveTimeApi.Model;
using DriveTimeApi.Service;
using MapInfo.Types.Data;

namespace DriveTime
{
    /// <summary>Everything that the background task needs, taken from the panel when Process is pressed.</summary>
    public sealed class DriveTimeTaskInput
    {
        public DriveTimeApiParamBase ApiParam { get; set; }
        public string UniqueId1 { get; set; }
        public string UniqueId2 { get; set; }
        public DriveTimeService Service { get; set; }
        public string InputTablePath { get; set; }
        public string InputTableAlias { get; set; }
        public string OriginalInputTableAlias { get; set; }
        public string OriginalInputTablePath { get; set; }
        public string OutputTablePath { get; set; }
        public DataFormat OutputTableFormat { get; set; }
        public string DriveTimeType { get; set; }
        public ICommand ProcessOutputCommand { get; set; }
        public ICommand RevertOutputCommand { get; set; }
        public ICommand CommitOutputCommand { get; set; }
        public bool Append { get; set; }
        public bool DeleteInputTable { get; set; }
        /// <summary>
        /// Get-only and created empty with each object, so it is never null and callers add field
        /// names to it rather than replacing it.
        /// </summary>
        public List<string> OptionalOutFields { get; } = new List<string>();
    }
}
