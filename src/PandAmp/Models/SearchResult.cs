using System.Collections.Generic;

namespace PandAmp.Models
{
    /// <summary>
    /// The answer of Pandora's music.search: matching artists and songs, each with the token a
    /// station can be created from.
    /// </summary>
    public class SearchResult
    {
        public List<SearchArtist> Artists { get; set; } = new();
        public List<SearchSong> Songs { get; set; } = new();
    }

    public class SearchArtist
    {
        public string ArtistName { get; set; } = string.Empty;
        public string MusicToken { get; set; } = string.Empty;
    }

    public class SearchSong
    {
        public string SongName { get; set; } = string.Empty;
        public string ArtistName { get; set; } = string.Empty;
        public string MusicToken { get; set; } = string.Empty;
    }
}
