/*
 * Runs UpdateService against a local server whose manifests are built from the running version.
 * The expected statuses therefore hold whatever version the assembly carries.
 */
using Xunit;

namespace VideoOverlay.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task CheckForUpdate_ClassifiesManifestAgainstCurrentVersion()
    {
        var current = ApplicationInfo.CurrentVersion;
        // These are versions one and two majors ahead, for example 4.0.0 and 5.0.0 for 3.2.1.0. A
        // minimum above the current version makes the update required.
        var next = $"{current.Major + 1}.0.0";
        var later = $"{current.Major + 2}.0.0";
        using var server = new TestServer(TestSetup.FreePort(), new()
        {
            ["/required.json"] = $$"""{"latestVersion": "{{later}}", "minimumVersion": "{{next}}"}""",
            ["/available.json"] = $$"""{"latestVersion": "{{next}}", "downloadUrl": "https://example.invalid/setup.exe", "notes": [" a ", 5, ""]}""",
            // Fewer parts than the current version, e.g. "v1.0" for 1.0.0.0.
            ["/same.json"] = $$"""{"latestVersion": "v{{current.ToString(2)}}"}""",
            ["/no-latest.json"] = """{"downloadUrl": "https://example.invalid/setup.exe"}"""
        });

        async Task<UpdateCheckResult> Check(string path) =>
            await new UpdateService(server.BaseUrl + path).CheckForUpdateAsync();

        var required = await Check("/required.json");
        Assert.Equal(UpdateCheckStatus.UpdateRequired, required.Status);
        // The minimum is padded to four parts, so "4.0.0" compares as 4.0.0.0.
        Assert.Equal(new Version(current.Major + 1, 0, 0, 0), required.MinimumVersion);

        var available = await Check("/available.json");
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, available.Status);
        // Notes are trimmed, and entries that are not strings or are empty are dropped, so [" a ",
        // 5, ""] gives ["a"].
        Assert.Equal(["a"], available.Notes);
        Assert.Equal(next, available.RawLatestVersion);

        // Major.Minor with a "v" prefix pads to Major.Minor.0.0, which is never above the current
        // version, so the result is UpToDate.
        Assert.Equal(UpdateCheckStatus.UpToDate, (await Check("/same.json")).Status);
        // A manifest without latestVersion is reported as invalid, even when a download URL is
        // present.
        Assert.Equal(UpdateCheckStatus.InvalidManifest, (await Check("/no-latest.json")).Status);
        Assert.Equal(UpdateCheckStatus.Error, (await Check("/missing.json")).Status);

        var unset = await new UpdateService("").CheckForUpdateAsync();
        Assert.Equal((UpdateCheckStatus.Error, "Manifest update belum diatur."), (unset.Status, unset.ErrorMessage));
        // Five paths were requested; the empty address made no request.
        Assert.Equal(5, server.RequestedPaths.Count);
    }
}
