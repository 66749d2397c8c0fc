using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using DriveTimeApi.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace DriveTimeApi.Service
{
    /// <summary>
    /// A routing service: a server that the user configures or the cloud routing service.
    /// The protocol is the project's own: one POST of a JSON object (the request's parameters by
    /// their property names, enums by name, plus X, Y, Database and the credentials User and
    /// Password, or Token); the reply is {"boundaries": [WKT, ...]} or {"error": message}.
    /// </summary>
    public sealed class DriveTimeService
    {
        // One client for every request: HttpClient is thread-safe and meant to be reused.
        private static readonly HttpClient Client = new HttpClient();
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });

        private readonly Func<bool, ApiAuth> _getAuth;
        private readonly string _serviceUrl;
        private readonly string _drivingDb;
        private readonly string _walkingDb;

        public DriveTimeService(Func<bool, ApiAuth> getAuth, string description, ServiceType serviceType)
            : this(getAuth, description, serviceType, null, null, null)
        {
        }

        public DriveTimeService(Func<bool, ApiAuth> getAuth, string description, ServiceType serviceType, string serviceUrl, string drivingDb, string walkingDb)
        {
            _getAuth = getAuth;
            Description = description;
            ServiceType = serviceType;
            _serviceUrl = serviceUrl;
            _drivingDb = drivingDb;
            _walkingDb = walkingDb;
        }

        public ServiceType ServiceType { get; }
        public string Description { get; }
        public bool SupportsDrivingMode => ServiceType == ServiceType.LitreApi || !string.IsNullOrWhiteSpace(_drivingDb);
        public bool SupportsWalkingMode => ServiceType == ServiceType.LitreApi || !string.IsNullOrWhiteSpace(_walkingDb);

        public ApiAuth GetApiAuthentication(bool bNewToken) => _getAuth(bNewToken);

        /// <summary>The travel boundaries around one point, one WKT polygon per cost in cost order.</summary>
        public IList<string> GetTravelBoundaries(double x, double y, DriveTimeApiParamBase param)
        {
            var auth = GetApiAuthentication(false);
            var request = JObject.FromObject(param, Serializer);
            // The styles are the add-in's own, not the service's business.
            request.Remove(nameof(param.Styles));
            request["X"] = x;
            request["Y"] = y;
            string url;
            if (ServiceType == ServiceType.LitreApi)
            {
                // Read on every call so that a changed address takes effect at once.
                url = DriveTime.Properties.Settings.Default.DT_LIAPI_URL;
                request["Token"] = auth?.AccessToken;
            }
            else
            {
                url = _serviceUrl;
                request["Database"] = param.CommuteMode == CommuteMode.Walking ? _walkingDb : _drivingDb;
                request["User"] = auth?.Username;
                request["Password"] = auth?.Password;
            }

            var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
            // GetResult rather than Result, so that a failure keeps its own message.
            using (var response = Client.PostAsync(url, content).GetAwaiter().GetResult())
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var reply = response.Content.Headers.ContentType?.MediaType == "application/json" ? JObject.Parse(text) : null;
                var error = (string)reply?["error"];
                if (error != null || !response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(error ?? response.ReasonPhrase);
                }

                return reply["boundaries"].ToObject<List<string>>();
            }
        }
    }
}
