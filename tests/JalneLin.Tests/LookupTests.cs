/*
 * Exercises the release, track and search lookups against the local tag service. Each test checks
 * the mapped objects, and sometimes what was exchanged, through the fixture's log or the service's
 * LastResponse. xUnit builds the class anew for each test, so every test gets a fresh free-licence
 * service whose LastResponse starts null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AlbeLix.Enums;
using Xunit;

namespace JalneLin.Tests
{
    /// <summary>
    /// The shared collection gives all these classes one fixture and runs them one after another,
    /// which LastRequest needs because it reads the last line of a single shared log.
    /// </summary>
    [Collection("TagService")]
    public class LookupTests
    {
        private readonly TagServiceFixture tagService;
        private readonly JalneLinService service = new JalneLinService(LicenseTypeEnum.FREE);

        public LookupTests(TagServiceFixture tagService)
        {
            this.tagService = tagService;
        }

        [Fact]
        public void OnlyTheFullTierAsksTheFullEndpoint()
        {
            new JalneLinService(LicenseTypeEnum.FULL).GetReleaseById("rel-paper-boats");
            // The service writes its log line before closing the response, so the line is there
            // once the call returns.
            Assert.StartsWith("POST /tagman/v3/full/release/ 200", tagService.LastRequest);

            // A platinum licence is still expected to use the free endpoint; only FULL maps to
            // /full/.
            new JalneLinService(LicenseTypeEnum.PLATINUM).GetReleaseById("rel-paper-boats");
            Assert.StartsWith("POST /tagman/v3/free/release/ 200", tagService.LastRequest);
        }

        [Fact]
        public void ReleaseLookupsAttachTheTracksOfEachMedium()
        {
            Release album = service.GetReleaseById("rel-harbour-lights");
            Assert.Equal("Harbour Lights", album.Name);
            Assert.Equal(JalneLinService.ReleaseType.Album, album.ReleaseType);
            Assert.Equal((short)2019, album.DateYear);
            // These lists fix the positions the searches below expect: Paper Boats is track 2 of
            // medium 1, and Lantern Song is track 2 of medium 2.
            Assert.Equal(new[] { "Harbour Lights", "Paper Boats", "North Wind" }, album.Media[0].Tracks.Select(p => p.Name));
            Assert.Equal(new[] { "Tidewater", "Lantern Song" }, album.Media[1].Tracks.Select(p => p.Name));
            Assert.All(album.Media, p => Assert.True(p.Loaded));

            Release single = service.GetReleaseByGid("5f1c2a10-0002-4a6e-9d01-aa0000000002");
            Assert.Equal("Paper Boats", single.Name);
            Assert.Equal(2, single.Media[0].Tracks.Count);
            // The raw answer to the gid lookup must hold the release's id, showing that both
            // lookups reach the same catalogue entry.
            Assert.Contains("rel-paper-boats", service.LastResponse);
        }

        [Fact]
        public void AnUnknownReleaseFailsWithTheServicesNotFound()
        {
            WebException error = Assert.Throws<WebException>(() => service.GetReleaseById("rel-unknown"));
            // The service leaves an unknown release at 404, and the client must surface that as a
            // WebException carrying the response, not as null.
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void TracksOfBothMediaAreReturnedOrLoadedIntoThem()
        {
            Release release = new Release { Media = new List<Medium> { new Medium { Position = 1, TrackListId = "tl-harbour-1" }, new Medium { Position = 2, TrackListId = "tl-harbour-2" } } };

            // GetTracksForRelease returns all five tracks of both lists (3 + 2) without storing
            // any in the media; only LoadTracks fills them.
            Assert.Equal(5, service.GetTracksForRelease(release).Count);
            Assert.All(release.Media, p => Assert.Empty(p.Tracks));

            service.LoadTracks(release);
            Assert.Equal(3, release.Media[0].Tracks.Count);
            Assert.Equal(new[] { "Tidewater", "Lantern Song" }, release.Media[1].Tracks.Select(p => p.Name));
            Assert.All(release.Media, p => Assert.True(p.Loaded));
        }

        [Fact]
        public void MediaWithoutListIdsNeedNoRequest()
        {
            Release release = new Release { Media = new List<Medium> { new Medium { Position = 1 } } };

            Assert.Empty(service.GetTracksForRelease(release));
            service.LoadTracks(release);
            // With no list id to ask for, no request is made, so LastResponse stays null.
            Assert.Null(service.LastResponse);
        }

        [Fact]
        public void ArtistAndTrackSearchGivesTheReleasesHoldingTheTrack()
        {
            List<Release> releases = service.GetReleasesByArtistAndTrackname("Marlow Fenn", "Paper Boats");
            Assert.Equal(new[] { "Harbour Lights", "Paper Boats" }, releases.Select(p => p.Name));
            // MediumPosition and Position tell where the searched track sits on each release:
            // track 2 of medium 1 on the album and track 1 of medium 1 on the single.
            Assert.Equal(new[] { 1, 1 }, releases.Select(p => p.MediumPosition));
            Assert.Equal(new short[] { 2, 1 }, releases.Select(p => p.Position));

            Release onSecondMedium = Assert.Single(service.GetReleasesByArtistAndTrackname("marlow fenn", "lantern song", JalneLinService.ReleaseType.Album));
            Assert.Equal(2, onSecondMedium.MediumPosition);
            Assert.Equal((short)2, onSecondMedium.Position);
            // The service keeps only releases of the requested type, and Lantern Song appears on
            // no single.
            Assert.Empty(service.GetReleasesByArtistAndTrackname("Marlow Fenn", "Lantern Song", JalneLinService.ReleaseType.Single));
            // The ampersand checks that the query is escaped in the form body, because the service
            // splits that body with ParseQueryString.
            Assert.Equal("Sun & Cider", Assert.Single(service.GetReleasesByArtistAndTrackname("The Quiet Orchards", "Salt & Rye")).Name);
        }

        [Fact]
        public void ArtistAndTrackSearchNeedsBoth()
        {
            Assert.Throws<ArgumentNullException>(() => service.GetReleasesByArtistAndTrackname("", "Paper Boats"));
            Assert.Throws<ArgumentNullException>(() => service.GetReleasesByArtistAndTrackname("Marlow Fenn", null));
        }

        [Fact]
        public void NameSearchScoresTheReleasesAndFiltersByType()
        {
            List<Release> releases = service.GetAlbumByInterpretOrAlbumName("Marlow Fenn");
            Assert.Equal(new[] { "Harbour Lights", "Paper Boats" }, releases.Select(p => p.Name));
            Assert.All(releases, p => Assert.Equal(100, p.Score));

            // The service scores by how much of the name the query covers: harbour has 7 letters
            // and Harbour Lights has 14, so 100 * 7 / 14 = 50.
            Assert.Equal(50, Assert.Single(service.GetAlbumByInterpretOrAlbumName("harbour")).Score);
            Assert.Equal(100, Assert.Single(service.GetAlbumByInterpretOrAlbumName("Sun & Cider")).Score);
            Assert.Equal("Paper Boats", Assert.Single(service.GetAlbumByInterpretOrAlbumName("Marlow Fenn", JalneLinService.ReleaseType.Single)).Name);
        }
    }
}
