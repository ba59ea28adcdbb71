/*
 * Fetches an update manifest over HTTP, reads its JSON fields and compares them with the running
 * version to produce one UpdateCheckResult. CheckForUpdateAsync turns transport problems (no URL,
 * bad status, empty body, cancellation, other exceptions) into Error or Invalid results.
 * ParseManifest then reads fields through the TryGet helpers, which return null or an empty list
 * instead of throwing for missing or wrongly typed values. The version checks run in order: below
 * the minimum gives UpdateRequired, at or above latest gives UpToDate, otherwise UpdateAvailable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoOverlay
{
    internal sealed class UpdateService
    {
        private readonly HttpClient _httpClient;
        private readonly string _manifestUrl;

        internal UpdateService(string manifestUrl)
        {
            _manifestUrl = manifestUrl ?? string.Empty;
            // One client serves every check of this instance; a request over 12 seconds is
            // cancelled by HttpClient and ends in the OperationCanceledException branch, so a
            // timeout is reported as a cancelled check.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(12)
            };
            // Sends no-cache and no-store with each request so caches along the way should not
            // answer with an old copy of the manifest.
            _httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
        }

        internal async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(_manifestUrl))
            {
                return UpdateCheckResult.Error("Manifest update belum diatur.");
            }

            try
            {
                using var response = await _httpClient.GetAsync(_manifestUrl, cancellationToken);
                // A non-success status such as 404 is an Error carrying the numeric code and
                // reason phrase, not an Invalid manifest.
                if (!response.IsSuccessStatusCode)
                {
                    return UpdateCheckResult.Error($"Gagal akses manifest. Status: {(int)response.StatusCode} {response.ReasonPhrase}");
                }

                var payload = await response.Content.ReadAsStringAsync(cancellationToken);
                // A blank body counts as an invalid manifest, not a transport error.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return UpdateCheckResult.Invalid("Manifest update kosong.");
                }

                // Exceptions from ParseManifest other than JsonException, such as the
                // InvalidOperationException TryGetProperty throws when the root is a top-level
                // array, are caught below as Error.
                return ParseManifest(payload);
            }
            catch (OperationCanceledException)
            {
                return UpdateCheckResult.Error("Pengecekan update dibatalkan.");
            }
            catch (Exception ex)
            {
                return UpdateCheckResult.Error("Error cek update: " + ex.Message);
            }
        }

        private static UpdateCheckResult ParseManifest(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                var latestVersionText = TryGetString(root, "latestVersion");
                var downloadUrl = TryGetString(root, "downloadUrl");
                // minimumSupportedVersion is read only when minimumVersion is absent or not a
                // string; an empty-string minimumVersion does not fall back.
                var minimumVersionText = TryGetString(root, "minimumVersion")
                                         ?? TryGetString(root, "minimumSupportedVersion");
                var packageFileName = TryGetString(root, "packageFileName");

                if (string.IsNullOrWhiteSpace(latestVersionText))
                {
                    return UpdateCheckResult.Invalid("Manifest tidak memiliki latestVersion.");
                }

                var latestVersion = ApplicationInfo.ParseVersion(latestVersionText);
                if (latestVersion == null)
                {
                    return UpdateCheckResult.Invalid("Format latestVersion tidak valid.");
                }

                var minimumVersion = ApplicationInfo.ParseVersion(minimumVersionText);
                var releaseDateUtc = TryGetDateTimeUtc(root, "releaseDateUtc");
                var notes = TryGetStringArray(root, "notes");
                var currentVersion = ApplicationInfo.CurrentVersion;

                // The minimum is checked before the latest, so it wins even for an inconsistent
                // manifest: current 1.4, minimum 1.6 and latest 1.3 gives UpdateRequired, not
                // UpToDate. A null minimum skips this check.
                if (minimumVersion != null && currentVersion < minimumVersion)
                {
                    return UpdateCheckResult.UpdateRequired(
                        latestVersion,
                        minimumVersion,
                        downloadUrl,
                        packageFileName,
                        releaseDateUtc,
                        notes,
                        latestVersionText);
                }

                // Equal versions count as up to date; current 1.4 with minimum 1.3 and latest 1.5
                // falls through to UpdateAvailable.
                if (currentVersion >= latestVersion)
                {
                    return UpdateCheckResult.UpToDate(
                        latestVersion,
                        downloadUrl,
                        packageFileName,
                        releaseDateUtc,
                        notes,
                        latestVersionText);
                }

                return UpdateCheckResult.UpdateAvailable(
                    latestVersion,
                    minimumVersion,
                    downloadUrl,
                    packageFileName,
                    releaseDateUtc,
                    notes,
                    latestVersionText);
            }
            catch (JsonException ex)
            {
                // Only malformed JSON becomes Invalid here; other exceptions reach the caller's
                // catch.
                return UpdateCheckResult.Invalid("Manifest tidak bisa dibaca: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing property and for one whose value is not a string, such as a
        /// number or JSON null.
        /// </summary>
        private static string? TryGetString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return value.GetString();
        }

        /// <summary>
        /// Keeps non-blank string items, trimmed, in order; e.g. ["  Fix A ", 3, ""] gives ["Fix
        /// A"]. A missing or non-array property gives an empty array, never null.
        /// </summary>
        private static IReadOnlyList<string> TryGetStringArray(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var value))
            {
                return Array.Empty<string>();
            }

            if (value.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var list = new List<string>();
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var text = item.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    list.Add(text.Trim());
                }
            }

            return list;
        }

        private static DateTime? TryGetDateTimeUtc(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var raw = value.GetString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // A null provider parses with the current culture's formats; AdjustToUniversal
            // converts a value that carries an offset to UTC.
            if (!DateTime.TryParse(raw, null, DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                return null;
            }

            // An Unspecified value is labelled UTC without shifting it, since ToUniversalTime
            // would otherwise treat it as local time and move it.
            if (parsed.Kind == DateTimeKind.Unspecified)
            {
                parsed = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            return parsed.ToUniversalTime();
        }
    }
}
