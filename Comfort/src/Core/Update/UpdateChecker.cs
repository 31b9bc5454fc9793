/*
 * Fetches a JSON version record from the update server and returns it only when its Version is
 * newer than the running program's. Every other outcome ends as null, including network errors,
 * timeouts, bad JSON, a blank or unparsable version, or no readable entry-assembly version. The
 * URL is rebuilt from the debug-channel setting on each call, so switching channels takes effect
 * on the next check.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Reflection;
using System.Threading.Tasks;
using Comfort.Core.Settings;

namespace Comfort.Core.Update;

public static class UpdateChecker
{
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(UpdateConfig.TimeoutSeconds)
    };

    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            string json = await _http.GetStringAsync(UpdateConfig.VersionUrl);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json);

            if (info == null || string.IsNullOrWhiteSpace(info.Version))
                return null;

            if (IsNewer(info.Version))
                return info;
        }
        catch
        {
            // Silent fail: no update or no network
        }

        return null;
    }

    private static bool IsNewer(string serverVersion)
    {
        if (!Version.TryParse(serverVersion, out var server))
            return false;

        var current = Assembly.GetEntryAssembly()?.GetName().Version;
        if (current == null)
            return false;

        return server > current;
    }
}

internal static class UpdateConfig
{
    public const string BaseUrl = "http://203.0.113.10:8765";
    public const int TimeoutSeconds = 5;

    public static string VersionUrl
        => BaseUrl + (SettingsStore.Current.UseDebugUpdateChannel
            ? "/Comfort/version-debug.json"
            : "/Comfort/version.json");
}
