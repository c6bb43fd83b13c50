using System.Collections.Generic;

namespace JalneLin
{
    /// <summary>
    /// A release of the tag service with its media. Position and MediumPosition tell where a
    /// searched or recognized track stands on it, Score how well it matched a name search.
    /// </summary>
    public class Release
    {
        public string Id { get; set; }
        public string Gid { get; set; }
        public string Name { get; set; }
        public string ArtistName { get; set; }
        public string Asin { get; set; }
        public string CountryName { get; set; }
        public string CountryShortName { get; set; }
        public JalneLinService.ReleaseType ReleaseType { get; set; }
        public short DateDay { get; set; }
        public short DateMonth { get; set; }
        public short DateYear { get; set; }
        public List<Medium> Media { get; set; }
        public short Position { get; set; }
        public int MediumPosition { get; set; }
        public double Score { get; set; }
    }
}
