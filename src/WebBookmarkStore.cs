using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VideoOverlay
{
    internal sealed class WebBookmark
    {
        public string Title { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public DateTime AddedAtUtc { get; set; } = DateTime.UtcNow;
    }

    internal static class WebBookmarkStore
    {
        private static readonly JsonSerializerOptions JsonOpts = new () { WriteIndented = true };
        private static readonly string FilePath = UserDataPaths.WebBookmarksPath;

        /// <summary>
        /// A missing, unreadable or malformed file gives an empty list.
        /// </summary>
        public static List<WebBookmark> Load() => ReadFile() ?? [];

        /// <summary>
        /// Null when the file is there but can't be read or parsed (locked, or partly written), so
        /// Add and Remove leave it as it is instead of replacing every bookmark in it.
        /// </summary>
        private static List<WebBookmark>? ReadFile()
        {
            try
            {
                if (!File.Exists(FilePath)) return [];
                return JsonSerializer.Deserialize<List<WebBookmark>>(File.ReadAllText(FilePath), JsonOpts) ?? [];
            }
            catch { return null; }
        }

        public static void Save(List<WebBookmark> bookmarks)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(bookmarks, JsonOpts));
            }
            catch { }
        }

        /// <summary>
        /// Each call reloads and rewrites the whole file, unless it can't be read. A URL already
        /// present in any letter case is ignored, and the first title is kept.
        /// </summary>
        public static void Add(string title, string url)
        {
            var list = ReadFile();
            if (list is null || list.Any(b => string.Equals(b.Url, url, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(new WebBookmark { Title = title, Url = url });
            Save(list);
        }

        public static void Remove(string url)
        {
            var list = ReadFile();
            if (list is null) return;
            // Removes every entry whose URL matches ignoring case, not just the first one.
            list.RemoveAll(b => string.Equals(b.Url, url, StringComparison.OrdinalIgnoreCase));
            Save(list);
        }
    }
}
