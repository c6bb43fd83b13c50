using System.Collections.Generic;

namespace JalneLin
{
    /// <summary>
    /// A medium of a release. Tracks starts empty and is filled from the medium's track list;
    /// Loaded tells that this has been done.
    /// </summary>
    public class Medium
    {
        private List<Track> _tracks = new List<Track>();

        public int Position { get; set; }
        public string TrackListId { get; set; }
        public bool Loaded { get; set; }

        public List<Track> Tracks
        {
            get { return _tracks; }
        }
    }
}
