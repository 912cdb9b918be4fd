using System;
using System.IO;
using System.Text.Json;

namespace PandAmp.Helpers
{
    /// <summary>
    /// Keeps the settings as JSON in the PandAmp folder under the user's application data, the
    /// folder whose Skins subfolder the skin dialog opens.
    /// </summary>
    public static class SettingsManager
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PandAmp", "settings.json");

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Options)
                    ?? new AppSettings();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return new AppSettings();
            }
        }

        public static void Save(AppSettings settings)
        {
            var path = SettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
        }
    }
}
