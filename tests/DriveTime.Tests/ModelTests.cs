using DriveTime.Model;
using Xunit;

namespace DriveTime.Tests
{
    public class ModelTests
    {
        [Fact]
        public void Probe()
        {
            var fields = new FieldsCollection(null, true);
            Assert.Single(fields);
        }
    }
}
