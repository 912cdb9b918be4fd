/*
 * Holds a station's display name and its token.
 */
namespace PandAmp.Models
{
    public class Station
    {
        public string StationName { get; set; } = string.Empty;
        public string StationToken { get; set; } = string.Empty;
    }
}
