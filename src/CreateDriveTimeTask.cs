using System;
using System.Collections.Generic;
using DriveTimeApi.Service;
using MapInfo.Types;

namespace DriveTime
{
    public sealed class CreateDriveTimeTask : ITask
    {
        public CreateDriveTimeTask(DriveTimeTaskInput input, Action<string> started, Action<string> completed, Action<string> log, Func<DriveTimeService, bool> authValidator)
        {
            throw new NotImplementedException();
        }

        public string Name => throw new NotImplementedException();

        public IEnumerable<TaskAction> Actions => throw new NotImplementedException();

        public void Run()
        {
            throw new NotImplementedException();
        }
    }
}
