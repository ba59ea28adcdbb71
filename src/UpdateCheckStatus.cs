/*
 * Outcomes of one update check against the published manifest.
 */
namespace VideoOverlay
{
    internal enum UpdateCheckStatus
    {
        UpToDate,
        UpdateAvailable,
        UpdateRequired,
        InvalidManifest,
        Error
    }
}
