/*
 * Checks a license token against a Firebase Realtime Database over its REST API, and keeps the
 * activation outcome in process-wide static state. A token can be kept as trimmed plain text in
 * license.dat under the user data root, read back, or deleted. VerifyTokenAsync only reports a
 * LicenseCheckResult and never changes activation, so callers apply the outcome with SetActivated
 * or ResetActivation, which IsActivated and ActiveLabel then reflect. File errors are swallowed,
 * and network or parse errors come back as NetworkError results instead of exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VideoOverlay;

/// <summary>
/// Service untuk memeriksa token lisensi via Firebase Realtime Database REST API.
/// Node yang dibaca: /tokens/{token-encoded}
/// Struktur: { active, label, expireAt }
/// </summary>
internal sealed class LicenseService
{
    // VIDEOOVERLAY_LICENSE_DB_URL points the check at another server, e.g. the stand-in in stubs/.
    private static readonly string FirebaseDbBase =
        Environment.GetEnvironmentVariable("VIDEOOVERLAY_LICENSE_DB_URL") ??
        "https://license-db.example";

    private static readonly string TokenCachePath =
        Path.Combine(UserDataPaths.DataRootPath, "license.dat");

    /// <summary>
    /// One client is shared by every check; a request running past ten seconds is cancelled and
    /// ends in the OperationCanceledException branch.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    // ── Status aktivasi runtime ───────────────────────────────────────

    private static bool _activated;
    private static string? _cachedToken;
    private static string? _cachedLabel;

    /// <summary>
    /// These read only the in-memory state set by SetActivated and cleared by ResetActivation, so
    /// they start false and null on each process start.
    /// </summary>
    internal static bool IsActivated => _activated;
    internal static string? ActiveLabel => _cachedLabel;

    // ── Persistensi token ─────────────────────────────────────────────

    internal static string? LoadSavedToken()
    {
        try
        {
            // A missing file, a blank file and any read error all give null, so callers see them
            // alike as no saved token.
            if (!File.Exists(TokenCachePath)) return null;
            var t = File.ReadAllText(TokenCachePath).Trim();
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }
        catch { return null; }
    }

    internal static void SaveToken(string token)
    {
        try
        {
            // The data folder is created first so the write does not fail on first run; failures
            // are ignored, so saving is best-effort.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenCachePath)!);
            File.WriteAllText(TokenCachePath, token.Trim());
        }
        catch { }
    }

    internal static void ClearSavedToken()
    {
        // Deleting only the file leaves the in-memory activation untouched; ResetActivation clears
        // that separately.
        try { if (File.Exists(TokenCachePath)) File.Delete(TokenCachePath); }
        catch { }
    }

    // ── Verifikasi ke Firebase ────────────────────────────────────────

    /// <summary>
    /// Cek token ke Firebase REST API: /tokens/{token}.json
    /// Mengembalikan LicenseCheckResult yang menjelaskan statusnya.
    /// </summary>
    internal static async Task<LicenseCheckResult> VerifyTokenAsync(
        string token,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new(LicenseStatus.Invalid, null, null, "Token kosong.");

        string trimmed = token.Trim();
        // Tokens holding characters Firebase forbids in keys are rejected locally, with the same
        // message as an unknown token and without any request.
        if (!IsValidKey(trimmed))
            return new(LicenseStatus.Invalid, null, null, "Token tidak ditemukan.");

        // Encode karakter yang tidak valid di Firebase path
        string key = Uri.EscapeDataString(EncodeKey(trimmed));
        // For the token ab.cd, EncodeKey gives ab__dot__cd, escaping leaves it unchanged, and the
        // request goes to the tokens/ab__dot__cd.json path under the base URL.
        string url = $"{FirebaseDbBase}/tokens/{key}.json";

        try
        {
            // Request tanpa cache ke CDN (HTTP cache-control)
            _http.DefaultRequestHeaders.CacheControl =
                new System.Net.Http.Headers.CacheControlHeaderValue
                { NoCache = true, NoStore = true };

            using var response = await _http.GetAsync(url, ct);
            // The body is read before the status check because Firebase answers a missing path
            // with the literal null, handled like an error status.
            string raw = await response.Content.ReadAsStringAsync(ct);

            // Firebase mengembalikan "null" jika path tidak ada
            if (!response.IsSuccessStatusCode || raw.Trim() == "null")
                return new(LicenseStatus.Invalid, null, null, "Token tidak ditemukan.");

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return new(LicenseStatus.Invalid, null, null, "Token tidak ditemukan.");

            // active
            bool active = true;
            // A record without active counts as active; only an explicit false gives Inactive.
            if (root.TryGetProperty("active", out var actEl))
                active = actEl.GetBoolean();

            if (!active)
                return new(LicenseStatus.Inactive, null, null, "Token dinonaktifkan oleh admin.");

            // label
            string? label = null;
            if (root.TryGetProperty("label", out var lblEl) && lblEl.ValueKind == JsonValueKind.String)
                label = lblEl.GetString();

            // expireAt (ISO 8601 string, opsional)
            DateTime? expiry = null;
            // A missing, non-string, blank or unparseable expireAt leaves expiry null, which means
            // the token never expires.
            if (root.TryGetProperty("expireAt", out var expEl) && expEl.ValueKind == JsonValueKind.String)
            {
                string expStr = expEl.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(expStr) &&
                    DateTime.TryParse(expStr, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime expDt))
                {
                    expiry = expDt.ToUniversalTime();
                }
            }

            // Both sides are UTC, so an expireAt with a time-zone offset is compared at its real
            // instant; Expired still carries label and expiry for display.
            if (expiry.HasValue && expiry.Value < DateTime.UtcNow)
                return new(LicenseStatus.Expired, label, expiry, "Token sudah kedaluwarsa.");

            return new(LicenseStatus.Valid, label, expiry, null);
        }
        catch (OperationCanceledException)
        {
            // This catches caller cancellation and the ten-second client timeout alike.
            return new(LicenseStatus.NetworkError, null, null, "Pengecekan dibatalkan.");
        }
        catch (Exception ex)
        {
            return new(LicenseStatus.NetworkError, null, null,
                $"Gagal verifikasi: {ex.Message}");
        }
    }

    // ── Aktivasi / reset ─────────────────────────────────────────────

    internal static void SetActivated(string token, string label)
    {
        // Only memory is updated here; keeping the token across restarts needs a separate
        // SaveToken call.
        _activated    = true;
        _cachedToken  = token;
        _cachedLabel  = label;
    }

    internal static void ResetActivation()
    {
        _activated   = false;
        _cachedToken = null;
        _cachedLabel = null;
    }

    // ── Helpers ───────────────────────────────────────────────────────

    /// <summary>Encode token agar aman sebagai Firebase key (ganti titik).</summary>
    private static string EncodeKey(string token) =>
        token.Replace(".", "__dot__");

    /// <summary>Firebase key tidak boleh memuat / # $ [ ] atau karakter kontrol.</summary>
    private static bool IsValidKey(string token)
    {
        foreach (char c in token)
            if (c is '/' or '#' or '$' or '[' or ']' || char.IsControl(c)) return false;
        return true;
    }
}
