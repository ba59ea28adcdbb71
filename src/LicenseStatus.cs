/*
 * Outcomes a license check can report, from valid to unknown.
 */
namespace VideoOverlay
{
    internal enum LicenseStatus
    {
        Valid,
        Invalid,
        Inactive,
        Expired,
        NetworkError,
        Unknown
    }
}
