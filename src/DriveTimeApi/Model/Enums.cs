/*
 * Options for the routing request. Enums are sent to the service by member name, so renaming a
 * member changes what is sent. Only DistanceUnit and TimeUnit carry resource keys, which give the
 * localized text shown for each unit.
 */
using DriveTime;

namespace DriveTimeApi.Model
{
    public enum CommuteMode
    {
        Driving,
        Walking
    }

    // The descriptions name the unit in lower case; the panel title-cases them for its label.
    public enum DistanceUnit
    {
        [LocalizedDescription("DistanceUnit_Foot")]
        Foot,
        [LocalizedDescription("DistanceUnit_Kilometer")]
        Kilometer,
        [LocalizedDescription("DistanceUnit_Meter")]
        Meter,
        [LocalizedDescription("DistanceUnit_Mile")]
        Mile,
        [LocalizedDescription("DistanceUnit_Yard")]
        Yard
    }

    public enum TimeUnit
    {
        [LocalizedDescription("TimeUnit_Hour")]
        Hour,
        [LocalizedDescription("TimeUnit_Minute")]
        Minute,
        [LocalizedDescription("TimeUnit_Second")]
        Second,
        [LocalizedDescription("TimeUnit_Millisecond")]
        Millisecond
    }

    public enum SpeedUnit
    {
        MilesPerHour,
        KilometersPerHour,
        MetersPerSecond
    }

    public enum HistoricTrafficTimeBucketOption
    {
        None,
        AMPeak,
        PMPeak,
        OffPeak,
        Night
    }

    public enum BandingStyle
    {
        None,
        Propagated
    }
}
