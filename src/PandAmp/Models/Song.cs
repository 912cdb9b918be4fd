/*
 * Holds one playlist song as settable properties that System.Text.Json fills; the audio URL is
 * read from a field with a different name, and the rating decides whether the song counts as
 * loved.
 */
using System.Text.Json.Serialization;

namespace PandAmp.Models
{
    /// <summary>
    /// One playlist item, named after the fields of Pandora's station.getPlaylist answer.
    /// </summary>
    public class Song
    {
        public string SongName { get; set; } = string.Empty;
        public string ArtistName { get; set; } = string.Empty;
        public string AlbumName { get; set; } = string.Empty;
        public string? AlbumArtUrl { get; set; }
        public string TrackToken { get; set; } = string.Empty;

        [JsonPropertyName("additionalAudioUrl")]
        public string AudioUrl { get; set; } = string.Empty;

        public int SongRating { get; set; }

        /// <summary>
        /// Only a rating of exactly 1 counts as loved; 0 or any other value gives false.
        /// </summary>
        public bool IsLoved => SongRating == 1;
    }
}
