using System.Collections.Generic;

namespace JalneLin
{
    /// <summary>
    /// A track of a track list. Releases stays null until a recognition attaches the releases
    /// that hold the track.
    /// </summary>
    public class Track
    {
        public string Id { get; set; }
        public string Mid { get; set; }
        public string ArtistName { get; set; }
        public string Name { get; set; }
        public int Duration { get; set; }
        public short Position { get; set; }
        public string TrackListId { get; set; }
        public bool Loaded { get; set; }
        public List<Release> Releases { get; set; }
    }
}
