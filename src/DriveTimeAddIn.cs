using System;
using DriveTimeApi.Model;
using MapInfo.AddIns.Common;
using MapInfo.Types;

namespace DriveTime
{
    public sealed class DriveTimeAddIn : MapInfoProAddInBase
    {
        public static DistanceUnit GetProPrefDistanceUnit() => throw new NotImplementedException();

        public override void Initialize(IMapInfoPro app, string mbxPath) => throw new NotImplementedException();

        public override void Unload() => throw new NotImplementedException();
    }
}
