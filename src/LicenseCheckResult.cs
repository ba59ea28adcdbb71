/*
 * Holds the outcome of one licence check as read-only values. The constructor stores the status,
 * label, expiry and message exactly as given, and IsValid is true only for Valid.
 */
namespace VideoOverlay
{
    /// <summary>
    /// Outcome of one licence check. Only Valid grants access.
    /// </summary>
    internal sealed class LicenseCheckResult
    {
        internal LicenseCheckResult(LicenseStatus status, string? label, DateTime? expireAt, string? message)
        {
            Status = status;
            Label = label;
            ExpireAt = expireAt;
            Message = message;
        }

        internal LicenseStatus Status { get; }
        internal string? Label { get; }
        internal DateTime? ExpireAt { get; }
        internal string? Message { get; }
        internal bool IsValid => Status == LicenseStatus.Valid;
    }
}
