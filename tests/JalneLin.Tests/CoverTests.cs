using System;
using AlbeLix.Enums;
using Xunit;

namespace JalneLin.Tests
{
    public class CoverTests
    {
        [Fact]
        public void CoverUrisAreBuiltFromTheAsinAndNullWithoutOne()
        {
            JalneLinService service = new JalneLinService(LicenseTypeEnum.FREE);

            Assert.Equal(new Uri("http://images.amazon.com/images/P/B000TEST01.jpg"), service.GetCoverUri("B000TEST01"));
            Assert.Equal(new Uri("http://images.amazon.com/images/P/B000TEST01.00._PE20_SCMZZZZZZZ_.jpg"), service.GetSmallCoverUri("B000TEST01"));
            Assert.Null(service.GetCoverUri(""));
            Assert.Null(service.GetSmallCoverUri(null));
        }
    }
}
