namespace DriveTime.Model
{
    public enum TravelBoundaryMethodType
    {
        Distance,
        Time
    }

    public enum SwitchEnum
    {
        On,
        Off
    }

    /// <summary>What to do with an output table that exists already; None until the user chooses.</summary>
    public enum OutputMode
    {
        None,
        Append,
        Overwrite
    }
}
