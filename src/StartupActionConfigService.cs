using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VideoOverlay
{
    internal static class StartupActionConfigService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Read once when the class is first used, so the path does not change for the life of the
        /// process.
        /// </summary>
        private static readonly string ConfigPath = UserDataPaths.StartupActionsPath;

        public static string ConfigFilePath => ConfigPath;

        public static List<StartupActionItem> Load()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return [];
                }

                var json = File.ReadAllText(ConfigPath);
                var document = JsonSerializer.Deserialize<StartupActionConfigDocument>(json, JsonOptions);
                // A JSON body of null, or one where Items is explicitly null, overrides the
                // default empty list.
                if (document?.Items is null)
                {
                    return [];
                }

                return document.Items
                    .Where(IsValidItem)
                    .Select(CloneAndNormalize)
                    .ToList();
            }
            catch
            {
                // Unreadable files and malformed JSON both end here, so callers cannot tell them
                // apart from a missing file.
                return [];
            }
        }

        public static void Save(IEnumerable<StartupActionItem> items)
        {
            var directory = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // Lets the first Save succeed when the user-data folder does not exist yet.
                Directory.CreateDirectory(directory);
            }

            var normalizedItems = items
                .Where(IsValidItem)
                .Select(CloneAndNormalize)
                .ToList();

            var document = new StartupActionConfigDocument
            {
                Items = normalizedItems
            };

            var json = JsonSerializer.Serialize(document, JsonOptions);
            File.WriteAllText(ConfigPath, json);
        }

        public static string NormalizeLink(string rawLink)
        {
            var trimmedLink = rawLink?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(trimmedLink))
            {
                return trimmedLink;
            }

            if (trimmedLink.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmedLink.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedLink;
            }

            return $"https://{trimmedLink}";
        }

        private static bool IsValidItem(StartupActionItem? item)
        {
            if (item == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(item.Target))
            {
                return false;
            }

            // Unknown enum values, such as numbers from a hand-edited file, are dropped.
            return item.Type == StartupActionType.AppOrShortcut || item.Type == StartupActionType.WebLink;
        }

        private static StartupActionItem CloneAndNormalize(StartupActionItem source)
        {
            // Target is known to be non-null here because IsValidItem runs first, and building a
            // new item leaves the caller's objects unmodified.
            var normalizedTarget = source.Type == StartupActionType.WebLink
                ? NormalizeLink(source.Target)
                : source.Target.Trim();

            return new StartupActionItem
            {
                IsEnabled = source.IsEnabled,
                Type = source.Type,
                Target = normalizedTarget
            };
        }

        private sealed class StartupActionConfigDocument
        {
            public List<StartupActionItem> Items { get; set; } = [];
        }
    }
}
