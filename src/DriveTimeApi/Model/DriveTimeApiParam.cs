/*
 * Describes one travel boundary request. The base class holds the options both kinds share, and
 * each subclass adds its unit and its list of costs. Each cost yields one boundary and one output
 * region. The lists are get-only and filled by Add, and Styles pairs with the costs by index.
 */
using System.Collections.Generic;

namespace DriveTimeApi.Model
{
    /// <summary>The options of one travel boundary request, common to distance and time.</summary>
    public abstract class DriveTimeApiParamBase
    {
        public CommuteMode CommuteMode { get; set; }
        public BandingStyle BandingStyle { get; set; }
        public bool ReturnHoles { get; set; }
        public bool ReturnIslands { get; set; }
        public double MaxOffroadDistance { get; set; }
        public DistanceUnit MaxOffroadDistanceUnit { get; set; }
        public SpeedUnit AmbientSpeedUnit { get; set; }
        public double DefaultAmbientSpeed { get; set; }
        public double SimplificationFactor { get; set; }
        public HistoricTrafficTimeBucketOption HistoricTrafficTimeBucketOption { get; set; }

        /// <summary>One MapBasic Pen/Brush clause per cost, in cost order: the regions' styles.</summary>
        public List<string> Styles { get; } = new List<string>();
    }

    public sealed class DriveTimeByDistanceApiParam : DriveTimeApiParamBase
    {
        public DistanceUnit DistanceUnit { get; set; }
        /// <summary>
        /// Given in DistanceUnit; each value asks for one boundary.
        /// </summary>
        public List<double> TravelDistance { get; } = new List<double>();
    }

    public sealed class DriveTimeByTimeApiParam : DriveTimeApiParamBase
    {
        public TimeUnit TimeUnit { get; set; }
        public List<double> TravelTime { get; } = new List<double>();
    }
}
