using DriveTimeApi.Service;

namespace DriveTimeApi
{
    /// <summary>One entry of the routing service list, kept in the settings.</summary>
    public sealed class ServerInfo
    {
        public ServiceType ServiceType { get; set; }
        public string Description { get; set; }
        public string ServiceUrl { get; set; }
        public string DrivingDb { get; set; }
        public string WalkingDb { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
    }
}
