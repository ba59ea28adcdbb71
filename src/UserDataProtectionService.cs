/*
 * Keeps the layout and startup-action files available across updates. Before an update it copies
 * them into a single backup folder with a JSON info file; at startup it fills in each missing
 * file, first from that backup, then from the legacy copies beside the executable. Restore and
 * migration never overwrite an existing file, so the first source that supplies a file wins.
 */
using System;
using System.IO;
using System.Text.Json;

namespace VideoOverlay
{
    internal static class UserDataProtectionService
    {
        private const string BackupInfoFileName = "backup-info.json";

        /// <summary>
        /// Any exception stops the remaining steps silently; e.g. if restoring from backup throws,
        /// legacy migration is skipped for this run.
        /// </summary>
        internal static void EnsureDataReady()
        {
            try
            {
                Directory.CreateDirectory(UserDataPaths.DataRootPath);
                Directory.CreateDirectory(UserDataPaths.WebViewDataPath);

                // Backup restore runs first so a backed-up file takes priority over a copy in the
                // executable folder.
                RestoreFromLatestBackupIfMissing();
                MigrateLegacyFilesIfMissing();
            }
            catch
            {
                // Keep the app usable even when data migration cannot complete.
            }
        }

        /// <summary>
        /// backupPath is set before the try so callers get it even on failure; on failure message
        /// holds the exception text.
        /// </summary>
        internal static bool TryCreateBackupBeforeUpdate(out string backupPath, out string message)
        {
            backupPath = UserDataPaths.LatestBackupPath;
            message = string.Empty;

            try
            {
                Directory.CreateDirectory(UserDataPaths.UpdateBackupRootPath);
                // Deleting the old backup first means a file absent now is also absent from the
                // new backup rather than left over from an earlier one.
                if (Directory.Exists(UserDataPaths.LatestBackupPath))
                {
                    Directory.Delete(UserDataPaths.LatestBackupPath, recursive: true);
                }

                Directory.CreateDirectory(UserDataPaths.LatestBackupPath);
                // copied ends as 0, 1 or 2; true is returned even at 0 because the folder and info
                // file were still written.
                var copied = 0;
                copied += CopyFileIfExists(UserDataPaths.LayoutStorePath, Path.Combine(UserDataPaths.LatestBackupPath, "overlay-layout-slots.json")) ? 1 : 0;
                copied += CopyFileIfExists(UserDataPaths.StartupActionsPath, Path.Combine(UserDataPaths.LatestBackupPath, "startup-actions.json")) ? 1 : 0;

                var info = new BackupInfo
                {
                    CreatedUtc = DateTime.UtcNow,
                    AppVersion = ApplicationInfo.CurrentVersionBrandText,
                    FilesCopied = copied
                };

                var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Path.Combine(UserDataPaths.LatestBackupPath, BackupInfoFileName), json);

                message = copied > 0
                    ? $"Backup data user berhasil ({copied} file)."
                    : "Backup dibuat, tapi belum ada file data user yang tersimpan.";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        private static void RestoreFromLatestBackupIfMissing()
        {
            if (!Directory.Exists(UserDataPaths.LatestBackupPath))
            {
                return;
            }

            TryRestoreFileIfMissing(Path.Combine(UserDataPaths.LatestBackupPath, "overlay-layout-slots.json"), UserDataPaths.LayoutStorePath);
            TryRestoreFileIfMissing(Path.Combine(UserDataPaths.LatestBackupPath, "startup-actions.json"), UserDataPaths.StartupActionsPath);
        }

        private static void MigrateLegacyFilesIfMissing()
        {
            TryRestoreFileIfMissing(UserDataPaths.LegacyLayoutStorePathInExeFolder, UserDataPaths.LayoutStorePath);
            TryRestoreFileIfMissing(UserDataPaths.LegacyStartupActionsPathInExeFolder, UserDataPaths.StartupActionsPath);
        }

        /// <summary>
        /// Does nothing when the target exists or the source does not, so repeated runs change
        /// nothing once the target is present.
        /// </summary>
        private static void TryRestoreFileIfMissing(string sourcePath, string targetPath)
        {
            if (File.Exists(targetPath))
            {
                return;
            }

            if (!File.Exists(sourcePath))
            {
                return;
            }

            var targetDirectory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            File.Copy(sourcePath, targetPath, overwrite: false);
        }

        /// <summary>
        /// Unlike restore this overwrites; the return value lets the caller count copied files.
        /// </summary>
        private static bool CopyFileIfExists(string sourcePath, string destinationPath)
        {
            if (!File.Exists(sourcePath))
            {
                return false;
            }

            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            File.Copy(sourcePath, destinationPath, overwrite: true);
            return true;
        }

        /// <summary>
        /// Serialized with default options, so the JSON keys keep these PascalCase property names.
        /// </summary>
        private sealed class BackupInfo
        {
            public DateTime CreatedUtc { get; set; }

            public string AppVersion { get; set; } = string.Empty;

            public int FilesCopied { get; set; }
        }
    }
}
