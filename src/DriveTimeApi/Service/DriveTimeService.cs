using System;
using System.Collections.Generic;
using DriveTimeApi.Model;

namespace DriveTimeApi.Service
{
    public sealed class DriveTimeService
    {
        public DriveTimeService(Func<bool, ApiAuth> getAuth, string description, ServiceType serviceType)
        {
            throw new NotImplementedException();
        }

        public DriveTimeService(Func<bool, ApiAuth> getAuth, string description, ServiceType serviceType, string serviceUrl, string drivingDb, string walkingDb)
        {
            throw new NotImplementedException();
        }

        public ServiceType ServiceType => throw new NotImplementedException();
        public string Description => throw new NotImplementedException();
        public bool SupportsDrivingMode => throw new NotImplementedException();
        public bool SupportsWalkingMode => throw new NotImplementedException();

        public ApiAuth GetApiAuthentication(bool bNewToken) => throw new NotImplementedException();

        /// <summary>The travel boundaries around one point, one WKT polygon per cost in cost order.</summary>
        public IList<string> GetTravelBoundaries(double x, double y, DriveTimeApiParamBase param) => throw new NotImplementedException();
    }
}
