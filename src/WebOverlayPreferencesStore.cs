/*
 * Loads and saves the web overlay's preferences as indented JSON in the user data folder, falling
 * back to defaults instead of raising errors.
 */
using System.IO;
using System.Text.Json;

namespace VideoOverlay
{
    internal sealed class WebOverlayPreferences
    {
        /// <summary>
        /// A saved file that omits this key keeps true, since deserialization only sets properties
        /// present in the JSON.
        /// </summary>
        public bool RememberLastPageEnabled { get; set; } = true;

        public string? LastOpenedUrl { get; set; }
    }

    internal static class WebOverlayPreferencesStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        internal static WebOverlayPreferences Load()
        {
            try
            {
                var path = UserDataPaths.WebViewSettingsPath;
                if (!File.Exists(path))
                {
                    return new WebOverlayPreferences();
                }

                var json = File.ReadAllText(path);
                // A JSON literal null deserializes to null and is replaced by defaults, as are
                // missing or unreadable files.
                return JsonSerializer.Deserialize<WebOverlayPreferences>(json, JsonOptions) ?? new WebOverlayPreferences();
            }
            catch
            {
                return new WebOverlayPreferences();
            }
        }

        internal static void Save(WebOverlayPreferences preferences)
        {
            try
            {
                var path = UserDataPaths.WebViewSettingsPath;
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // A null argument writes the defaults instead.
                var json = JsonSerializer.Serialize(preferences ?? new WebOverlayPreferences(), JsonOptions);
                File.WriteAllText(path, json);
            }
            catch
            {
                // Ignore persistence errors so UI actions remain usable.
            }
        }
    }
}
