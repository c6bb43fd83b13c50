/*
 * Runs one lookup on the full licence and prints it. An argument naming an existing file is
 * recognised and shown by artist, then track, then each release holding the track. Any other
 * argument is searched by name, and each scored release is printed with the tracks of its media.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlbeLix.Enums;
using JalneLin;

namespace Example
{
    /// <summary>
    /// Recognises an mp3 file and prints its artists, tracks and releases, or searches anything
    /// else as an artist or album name and prints the releases with their tracks.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Example.exe MP3-FILE | ARTIST-OR-ALBUM-NAME");
                return;
            }

            JalneLinService service = new JalneLinService(LicenseTypeEnum.FULL);
            // An existing path always selects recognition, so a name that matches a file in the
            // working folder is never searched.
            if (File.Exists(args[0]))
            {
                Dictionary<string, List<Track>> artists = service.RecognizeMp3FileByArtists(args[0]);
                // Recognition by artists gives null, not an empty dictionary, when nothing
                // matches.
                if (artists == null)
                {
                    Console.WriteLine("Not recognised.");
                    return;
                }
                foreach (KeyValuePair<string, List<Track>> artist in artists)
                {
                    Console.WriteLine(artist.Key);
                    foreach (Track track in artist.Value)
                    {
                        Console.WriteLine(string.Format("  {0}", track.Name));
                        // Releases stays null unless recognition attached releases, so an empty
                        // list is looped over instead.
                        foreach (Release release in track.Releases ?? new List<Release>())
                        {
                            Console.WriteLine(string.Format("    {0} ({1}, {2}), medium {3}, track {4}", release.Name, release.ReleaseType, release.DateYear, release.MediumPosition, release.Position));
                        }
                    }
                }
            }
            else
            {
                foreach (Release release in service.GetAlbumByInterpretOrAlbumName(args[0]))
                {
                    // {4:0} rounds the score to a whole number, so a score of 50.0 prints as 50.
                    Console.WriteLine(string.Format("{0} - {1} ({2}, {3}), score {4:0}", release.ArtistName, release.Name, release.ReleaseType, release.DateYear, release.Score));
                    // Medium.Tracks starts empty, so LoadTracks must run before the loop below for
                    // any track to print.
                    service.LoadTracks(release);
                    foreach (Medium medium in release.Media)
                    {
                        foreach (Track track in medium.Tracks)
                        {
                            // Prints medium.track, so track 2 on medium 1 reads 1.2.
                            Console.WriteLine(string.Format("  {0}.{1} {2}", medium.Position, track.Position, track.Name));
                        }
                    }
                }
            }
        }
    }
}
