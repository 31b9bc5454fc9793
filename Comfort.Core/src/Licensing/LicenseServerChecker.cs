/*
 * Talks to a license server with JSON over HTTP. CheckAsync posts the license id, machine hash, a
 * SHA-256 hex digest of the trimmed license code and the local launch count. It returns the parsed
 * ServerCheckResult, or null on a non-success status or any exception, and stores the same value
 * in LastResult. ReportTamperAsync and FetchLicenseCodeAsync swallow errors, and all three methods
 * share one HttpClient.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Comfort.Core.Diagnostics;

namespace Comfort.Core.Licensing;

public sealed class ServerCheckResult
{
    /// <summary>
    /// Defaults to "offline", so a reply without a status field parses as
    /// LicenseServerStatus.Offline.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "offline";
    [JsonPropertyName("launches_used")] public int LaunchesUsed { get; set; }
    [JsonPropertyName("launches_remaining")] public int? LaunchesRemaining { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("licensed_to")] public string? LicensedTo { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("max_launches")] public int? MaxLaunches { get; set; }

    /// <summary>
    /// Matches the raw string exactly and case-sensitively, so any other value, such as "Active" or
    /// "expired", falls back to Offline rather than throwing.
    /// </summary>
    public LicenseServerStatus ParsedStatus => Status switch
    {
        "active"            => LicenseServerStatus.Active,
        "revoked"           => LicenseServerStatus.Revoked,
        "suspended"         => LicenseServerStatus.Suspended,
        "banned"            => LicenseServerStatus.Banned,
        "launches_exceeded" => LicenseServerStatus.LaunchesExceeded,
        "not_found"         => LicenseServerStatus.NotFound,
        _                   => LicenseServerStatus.Offline
    };
}

public static class LicenseServerChecker
{
    /// <summary>
    /// Shared for the process lifetime. A request running past 10 seconds throws a timeout, which
    /// CheckAsync catches and reports as null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Overwritten on every CheckAsync call, including with null on failure, so it never keeps an
    /// earlier successful result after a later failed check.
    /// </summary>
    public static ServerCheckResult? LastResult { get; private set; }

    public static async Task<ServerCheckResult?> CheckAsync(
        string licenseId, string machineHash, string licenseCode, int launchesLocal)
    {
        try
        {
            // Only the hash of the trimmed code is sent, so surrounding whitespace does not change
            // the key the server sees.
            var lk    = ComputeSha256(licenseCode.Trim());
            var body  = JsonSerializer.Serialize(new { license_id = licenseId, machine_hash = machineHash, license_key = lk, launches_local = launchesLocal });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp  = await Http.PostAsync(LicenseConfig.LicenseCheckUrl, content);
            if (!resp.IsSuccessStatusCode)
            {
                AppTraceLogger.Trace("LICENSE_SERVER", "Server answered HTTP {0} ({1}). Treating as offline.",
                    (int)resp.StatusCode, LicenseConfig.LicenseCheckUrl);
                LastResult = null;
                return null;
            }
            var json = await resp.Content.ReadAsStringAsync();
            // Web defaults make property matching case-insensitive, while the JsonPropertyName
            // attributes still supply the snake_case names.
            var parsed = JsonSerializer.Deserialize<ServerCheckResult>(json, JsonOpts);
            LastResult = parsed;
            return parsed;
        }
        catch (Exception ex)
        {
            AppTraceLogger.Trace("LICENSE_SERVER", "Server check failed: {0}: {1}", ex.GetType().Name, ex.Message);
            LastResult = null;
            return null;
        }
    }

    public static async Task ReportTamperAsync(string machineHash, string licenseId, string reason = "signature_invalid")
    {
        try
        {
            var body    = JsonSerializer.Serialize(new { machine_hash = machineHash, license_id = licenseId ?? "", reason });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            await Http.PostAsync(LicenseConfig.LicenseReportUrl, content).ConfigureAwait(false);
        }
        catch { }
    }

    public static async Task<string?> FetchLicenseCodeAsync(string machineHash)
    {
        try
        {
            var url  = LicenseConfig.LicenseFetchUrl + "?machine_hash=" + Uri.EscapeDataString(machineHash);
            var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync();
            var root = JsonSerializer.Deserialize<JsonElement>(json, JsonOpts);
            // Returns a code only when "found" is true and "license_code" exists. A non-boolean
            // "found" throws, and the catch turns that into null.
            if (root.TryGetProperty("found", out var f) && f.GetBoolean())
                return root.TryGetProperty("license_code", out var c) ? c.GetString() : null;
            return null;
        }
        catch { return null; }
    }

    private static string ComputeSha256(string input)
    {
        // The uppercase hex from ToHexString is lowered, giving 64 lowercase characters for the
        // 32-byte digest.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

public sealed record LicenseNotice(
    LicenseNoticeKind Kind,
    string Title,
    string Body,
    bool IsError);
