/*
 * Covers the user-data stores in the temporary folder that TestSetup sets: start-up actions,
 * bookmarks, web overlay preferences and the backup taken before an update. Each test deletes or
 * overwrites its own files first, because the tests share one folder and run one at a time.
 */
using Xunit;

namespace VideoOverlay.Tests;

public class UserDataTests
{
    [Fact]
    public void StartupActions_SaveAndLoadKeepOnlyValidNormalizedItems()
    {
        StartupActionConfigService.Save(
        [
            new StartupActionItem { IsEnabled = true, Type = StartupActionType.AppOrShortcut, Target = "  C:\\Apps\\player.lnk " },
            new StartupActionItem { IsEnabled = false, Type = StartupActionType.WebLink, Target = "youtube.com" },
            new StartupActionItem { IsEnabled = true, Type = StartupActionType.AppOrShortcut, Target = "  " },
            new StartupActionItem { IsEnabled = true, Type = (StartupActionType)7, Target = "C:\\x.exe" }
        ]);

        var loaded = StartupActionConfigService.Load();
        Assert.Equal(
            [(true, StartupActionType.AppOrShortcut, "C:\\Apps\\player.lnk"), (false, StartupActionType.WebLink, "https://youtube.com")],
            loaded.Select(item => (item.IsEnabled, item.Type, item.Target)));

        // A corrupt file loads as an empty list instead of throwing.
        File.WriteAllText(StartupActionConfigService.ConfigFilePath, "{ not json");
        Assert.Empty(StartupActionConfigService.Load());
    }

    [Fact]
    public void Bookmarks_IgnoreUrlInOtherCaseAndRemove()
    {
        File.Delete(UserDataPaths.WebBookmarksPath);
        WebBookmarkStore.Add("Pertama", "https://example.com/Video");
        // The second add differs only in case, so it is ignored, and the first title and URL stay.
        WebBookmarkStore.Add("Kedua", "HTTPS://EXAMPLE.COM/video");

        var bookmark = Assert.Single(WebBookmarkStore.Load());
        Assert.Equal(("Pertama", "https://example.com/Video"), (bookmark.Title, bookmark.Url));

        // Removal also ignores case.
        WebBookmarkStore.Remove("https://example.com/video");
        Assert.Empty(WebBookmarkStore.Load());
    }

    [Fact]
    public void WebOverlayPreferences_DefaultToRememberAndSurviveSave()
    {
        File.Delete(UserDataPaths.WebViewSettingsPath);
        // With no settings file, remember-last-page defaults to on.
        Assert.True(WebOverlayPreferencesStore.Load().RememberLastPageEnabled);

        WebOverlayPreferencesStore.Save(new WebOverlayPreferences { RememberLastPageEnabled = false, LastOpenedUrl = "https://example.com/" });
        var loaded = WebOverlayPreferencesStore.Load();
        Assert.Equal((false, "https://example.com/"), (loaded.RememberLastPageEnabled, loaded.LastOpenedUrl));
    }

    [Fact]
    public void Backup_IsTakenBeforeUpdateAndRestoresOnlyMissingFiles()
    {
        // Only the start-up actions file exists, hence the count of 1 in the message.
        File.Delete(UserDataPaths.LayoutStorePath);
        File.WriteAllText(UserDataPaths.StartupActionsPath, "saved");

        Assert.True(UserDataProtectionService.TryCreateBackupBeforeUpdate(out var backupPath, out var message));
        Assert.Equal("Backup data user berhasil (1 file).", message);
        // backup-info.json records the version that took the backup.
        Assert.Contains(ApplicationInfo.CurrentVersionBrandText, File.ReadAllText(Path.Combine(backupPath, "backup-info.json")));

        File.Delete(UserDataPaths.StartupActionsPath);
        // A file missing after the backup is restored from it.
        UserDataProtectionService.EnsureDataReady();
        Assert.Equal("saved", File.ReadAllText(UserDataPaths.StartupActionsPath));

        File.WriteAllText(UserDataPaths.StartupActionsPath, "newer");
        // A file that exists is left alone, so the newer data is kept.
        UserDataProtectionService.EnsureDataReady();
        Assert.Equal("newer", File.ReadAllText(UserDataPaths.StartupActionsPath));
    }
}
