using System;
using System.Linq;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Xunit;

namespace Openness.Tests
{
    public class ContractTests
    {
        [Fact]
        public void ApiLevelsMapToTheirVersionsInReleaseOrder()
        {
            var levels = Enum.GetValues(typeof(ApiLevel)).Cast<ApiLevel>().Where(level => level != ApiLevel.None).ToList();
            var versions = levels.Select(level => level.ToVersion()).ToList();

            Assert.Equal(new Version(15, 1), ApiLevel.V15_1.ToVersion());
            Assert.Equal(new Version(21, 0), ApiLevel.V21.ToVersion());
            Assert.Equal(versions.OrderBy(version => version), versions);
            Assert.Equal("V15.1", ApiLevel.V15_1.ToFriendlyName());
            Assert.Equal("n/a", ApiLevel.None.ToFriendlyName());
            Assert.Throws<ArgumentOutOfRangeException>(() => ApiLevel.None.ToVersion());
        }
    }
}
