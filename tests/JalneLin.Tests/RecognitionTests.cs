/*
 * Recognises short MP3 clips through a full-licence service. The local tag service matches only
 * when the fingerprint it receives equals, character for character, the one fpcalc took of a
 * catalogue clip at start-up. These clips must therefore stay identical to the files it
 * fingerprinted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlbeLix.Enums;
using Xunit;

namespace JalneLin.Tests
{
    [Collection("TagService")]
    public class RecognitionTests
    {
        private readonly JalneLinService service = new JalneLinService(LicenseTypeEnum.FULL);

        /// <summary>
        /// Clips are resolved next to the test assembly, not in the working folder.
        /// </summary>
        private static string Clip(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        [Fact]
        public void AClipGivesItsTrackWithEveryReleaseHoldingIt()
        {
            Track track = Assert.Single(service.RecognizeMp3File(Clip("clip-paper-boats.mp3")));

            Assert.Equal("Paper Boats", track.Name);
            Assert.True(track.Loaded);
            Assert.Equal(new[] { "Harbour Lights", "Paper Boats" }, track.Releases.Select(p => p.Name));
            // Paper Boats is track 2 of medium 1 on the album and track 1 of medium 1 on the
            // single.
            Assert.Equal(new short[] { 2, 1 }, track.Releases.Select(p => p.Position));
            Assert.Equal(new[] { 1, 1 }, track.Releases.Select(p => p.MediumPosition));
            // Recognition must leave no WAV file named after the clip in the temp folder.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "clip-paper-boats*.wav"));
        }

        [Fact]
        public void AReleaseTypeNarrowsTheReleases()
        {
            Track track = Assert.Single(service.RecognizeMp3File(Clip("clip-paper-boats.mp3"), JalneLinService.ReleaseType.Single));

            Assert.Equal("Paper Boats", Assert.Single(track.Releases).Name);
        }

        [Fact]
        public void RecognitionByArtistsGroupsTheTracksUnderTheirArtist()
        {
            Dictionary<string, List<Track>> artists = service.RecognizeMp3FileByArtists(Clip("clip-cider-rain.mp3"));

            Assert.Equal("The Quiet Orchards", Assert.Single(artists.Keys));
            Assert.Equal("Cider Rain", Assert.Single(artists["The Quiet Orchards"]).Name);
        }

        [Fact]
        public void AClipTheCatalogueLacksIsNotRecognized()
        {
            string unknown = Path.Combine(Path.GetTempPath(), "jalnelin-unknown-clip.mp3");
            // ffmpeg writes an 8-second 440 Hz sine wave whose fingerprint must match no catalogue
            // clip.
            using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", string.Format("-y -loglevel error -f lavfi -i sine=frequency=440:duration=8 \"{0}\"", unknown)) { UseShellExecute = false }))
            {
                ffmpeg.WaitForExit();
            }

            // An unmatched clip gives an empty track list but a null artist dictionary, which
            // Program.Main checks for.
            Assert.Empty(service.RecognizeMp3File(unknown));
            Assert.Null(service.RecognizeMp3FileByArtists(unknown));
            File.Delete(unknown);
        }

        [Fact]
        public void AMissingFileIsNotFound()
        {
            // A missing path must fail with FileNotFoundException rather than give an empty
            // result.
            Assert.Throws<FileNotFoundException>(() => service.RecognizeMp3File(Clip("no-such-clip.mp3")));
        }
    }
}
