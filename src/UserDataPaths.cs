/*
 * Builds every per-user data path under a VideoOverlay folder in local application data, plus two
 * legacy paths beside the executable that are read only for migration. Each property recomputes
 * its path on every access.
 */
using System;
using System.IO;

namespace VideoOverlay
{
    internal static class UserDataPaths
    {
        private const string DataFolderName = "VideoOverlay";

        internal static string DataRootPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName);

        internal static string LayoutStorePath => Path.Combine(DataRootPath, "overlay-layout-slots.json");

        internal static string StartupActionsPath => Path.Combine(DataRootPath, "startup-actions.json");

        internal static string UpdateBackupRootPath => Path.Combine(DataRootPath, "update-backup");

        /// <summary>
        /// Only one backup exists at a time: this folder is deleted and rebuilt on each pre-update
        /// backup.
        /// </summary>
        internal static string LatestBackupPath => Path.Combine(UpdateBackupRootPath, "latest");

        internal static string WebViewDataPath => Path.Combine(DataRootPath, "webview2");

        internal static string WebViewSettingsPath => Path.Combine(DataRootPath, "webview-settings.json");

        internal static string WebBookmarksPath => Path.Combine(DataRootPath, "web-bookmarks.json");

        /// <summary>
        /// Copied into the data folder only when the data-folder copy is missing.
        /// </summary>
        internal static string LegacyLayoutStorePathInExeFolder => Path.Combine(AppContext.BaseDirectory, "overlay-layout-slots.json");

        internal static string LegacyStartupActionsPathInExeFolder => Path.Combine(AppContext.BaseDirectory, "startup-actions.json");
    }
}
