/*
 * Carries the outcome of an update check as an immutable value that can only be built through its
 * five static factories, each of which fixes the status and which fields are filled. The three
 * version statuses carry the latest version, download URL, package file name, release date, notes
 * and raw version text. UpToDate leaves MinimumVersion null, while UpdateAvailable and
 * UpdateRequired set it. InvalidManifest and Error carry only a message, with empty notes and
 * every other field null.
 */
using System;
using System.Collections.Generic;

namespace VideoOverlay;

internal sealed class UpdateCheckResult
{
    private UpdateCheckResult(
        UpdateCheckStatus status,
        Version? latestVersion,
        Version? minimumVersion,
        string? downloadUrl,
        string? packageFileName,
        DateTime? releaseDateUtc,
        IReadOnlyList<string> notes,
        string? rawLatestVersion,
        string? errorMessage)
    {
        Status = status;
        LatestVersion = latestVersion;
        MinimumVersion = minimumVersion;
        DownloadUrl = downloadUrl;
        PackageFileName = packageFileName;
        ReleaseDateUtc = releaseDateUtc;
        // Notes is never null because a null argument becomes an empty array, so readers can
        // iterate without a check.
        Notes = notes ?? Array.Empty<string>();
        RawLatestVersion = rawLatestVersion;
        ErrorMessage = errorMessage;
    }

    internal UpdateCheckStatus Status { get; }
    internal Version? LatestVersion { get; }
    /// <summary>
    /// Null for UpToDate, Invalid and Error; set only by UpdateAvailable and UpdateRequired.
    /// </summary>
    internal Version? MinimumVersion { get; }
    internal string? DownloadUrl { get; }
    internal string? PackageFileName { get; }
    internal DateTime? ReleaseDateUtc { get; }
    internal IReadOnlyList<string> Notes { get; }
    /// <summary>
    /// Raw version string passed in beside the parsed LatestVersion; null for Invalid and Error.
    /// </summary>
    internal string? RawLatestVersion { get; }
    /// <summary>
    /// Set only by Invalid and Error; null for every version status.
    /// </summary>
    internal string? ErrorMessage { get; }

    /// <summary>
    /// The only version status without a minimum version, so readers of MinimumVersion must handle
    /// null here.
    /// </summary>
    internal static UpdateCheckResult UpToDate(
        Version latestVersion,
        string downloadUrl,
        string packageFileName,
        DateTime? releaseDateUtc,
        IReadOnlyList<string> notes,
        string rawLatestVersion)
        => new(
            UpdateCheckStatus.UpToDate,
            latestVersion,
            null,
            downloadUrl,
            packageFileName,
            releaseDateUtc,
            notes,
            rawLatestVersion,
            null);

    /// <summary>
    /// UpdateAvailable and UpdateRequired take identical arguments and differ only in the status
    /// stored, so which one is called alone decides the status.
    /// </summary>
    internal static UpdateCheckResult UpdateAvailable(
        Version latestVersion,
        Version minimumVersion,
        string downloadUrl,
        string packageFileName,
        DateTime? releaseDateUtc,
        IReadOnlyList<string> notes,
        string rawLatestVersion)
        => new(
            UpdateCheckStatus.UpdateAvailable,
            latestVersion,
            minimumVersion,
            downloadUrl,
            packageFileName,
            releaseDateUtc,
            notes,
            rawLatestVersion,
            null);

    internal static UpdateCheckResult UpdateRequired(
        Version latestVersion,
        Version minimumVersion,
        string downloadUrl,
        string packageFileName,
        DateTime? releaseDateUtc,
        IReadOnlyList<string> notes,
        string rawLatestVersion)
        => new(
            UpdateCheckStatus.UpdateRequired,
            latestVersion,
            minimumVersion,
            downloadUrl,
            packageFileName,
            releaseDateUtc,
            notes,
            rawLatestVersion,
            null);

    /// <summary>
    /// Invalid and Error differ only in the status (InvalidManifest versus Error); both hold just
    /// the message.
    /// </summary>
    internal static UpdateCheckResult Invalid(string message)
        => new(
            UpdateCheckStatus.InvalidManifest,
            null,
            null,
            null,
            null,
            null,
            Array.Empty<string>(),
            null,
            message);

    internal static UpdateCheckResult Error(string message)
        => new(
            UpdateCheckStatus.Error,
            null,
            null,
            null,
            null,
            null,
            Array.Empty<string>(),
            null,
            message);
}
