using System;
using System.Reflection;

namespace VideoOverlay
{
    internal static class ApplicationInfo
    {
        /// <summary>
        /// An assembly version always has four parts, e.g. 1.0.0.0 for Version 1.0.0.
        /// </summary>
        internal static Version CurrentVersion { get; } =
            Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

        internal static string CurrentVersionBrandText => "v" + CurrentVersion.ToString(3);

        /// <summary>
        /// Empty when unset; UpdateService then answers that no manifest is configured.
        /// </summary>
        internal static string UpdateManifestUrl =>
            Environment.GetEnvironmentVariable("VIDEOOVERLAY_UPDATE_MANIFEST_URL") ?? string.Empty;

        /// <summary>
        /// Missing parts become 0, so every result has four parts like CurrentVersion: Version
        /// ranks 3.6 below 3.6.0.0.
        /// </summary>
        internal static Version? ParseVersion(string? text)
        {
            var trimmed = text?.Trim().TrimStart('v', 'V');
            if (string.IsNullOrWhiteSpace(trimmed) || !Version.TryParse(trimmed, out var parsed))
            {
                return null;
            }

            return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        }
    }
}
