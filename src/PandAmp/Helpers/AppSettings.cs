/*
 * Holds the settings that SettingsManager loads and saves as one object, so changing one field
 * means loading, setting and saving it whole.
 */
namespace PandAmp.Helpers
{
    public class AppSettings
    {
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool RememberMe { get; set; }
        public string? LastStationToken { get; set; }
        /// <summary>
        /// Same default as the player's own starting volume.
        /// </summary>
        public double Volume { get; set; } = 0.75;
        public double Balance { get; set; }
        public string? SkinPath { get; set; }
    }
}
