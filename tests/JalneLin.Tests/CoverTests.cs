/*
 * Checks two sources of cover addresses. Amazon image URIs are built from the ASIN alone. The
 * cover archive listing is reached through the proxy the fixture sets.
 */
using System;
using System.Collections.Generic;
using AlbeLix.Enums;
using Xunit;

namespace JalneLin.Tests
{
    [Collection("TagService")]
    public class CoverTests
    {
        [Fact]
        public void CoverUrisAreBuiltFromTheAsinAndNullWithoutOne()
        {
            JalneLinService service = new JalneLinService(LicenseTypeEnum.FREE);

            // The small cover adds a size suffix before .jpg; an empty or null ASIN gives null
            // rather than an address.
            Assert.Equal(new Uri("http://images.amazon.com/images/P/B000TEST01.jpg"), service.GetCoverUri("B000TEST01"));
            Assert.Equal(new Uri("http://images.amazon.com/images/P/B000TEST01.00._PE20_SCMZZZZZZZ_.jpg"), service.GetSmallCoverUri("B000TEST01"));
            Assert.Null(service.GetCoverUri(""));
            Assert.Null(service.GetSmallCoverUri(null));
        }

        [Fact]
        public void TheArchiveGivesTheFrontImagesAndNoneForAReleaseItLacks()
        {
            JalneLinService service = new JalneLinService(LicenseTypeEnum.FREE);
            string archive = "http://coverartarchive.org/release/5f1c2a10-0001-4a6e-9d01-aa0000000001/";

            // WebRequest.DefaultWebProxy points at the local tag service, so this GET lands on its
            // /release/{gid}/ path; the single-URI call must return the first entry of this list.
            List<Uri> uris = service.GetCoverArtArchiveUris("5f1c2a10-0001-4a6e-9d01-aa0000000001");
            Assert.Equal(new[] { new Uri(archive + "101.jpg"), new Uri(archive + "103.jpg") }, uris);
            Assert.Equal(uris[0], service.GetCoverArtArchiveUri("5f1c2a10-0001-4a6e-9d01-aa0000000001"));
            // A release without images is answered with 404, which must give an empty list rather
            // than an exception.
            Assert.Empty(service.GetCoverArtArchiveUris("5f1c2a10-0003-4a6e-9d01-aa0000000003"));
        }
    }
}
