namespace DriveTimeApi.Service
{
    /// <summary>A server's user and password, or the cloud routing service's access token.</summary>
    public sealed class ApiAuth
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
    }

    public enum ServiceType
    {
        /// <summary>The cloud routing service.</summary>
        LitreApi,
        /// <summary>A routing server that the user configures.</summary>
        ProServer
    }
}
