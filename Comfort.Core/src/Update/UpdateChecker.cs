/*
 * Fetches the version JSON from the configured update URL and returns its UpdateInfo only when it
 * announces a version newer than the running entry assembly. A network error, bad JSON, a blank
 * version or a version that is not newer all give null.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Comfort.Core.Update;

public static class UpdateChecker
{
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(UpdateConfig.TimeoutSeconds),
    };

    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(UpdateConfig.VersionUrl);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json);
            if (info is null || string.IsNullOrWhiteSpace(info.Version)) return null;
            if (IsNewer(info.Version)) return info;
        }
        catch
        {
            // сеть недоступна / сервер отключён — молча пропускаем проверку
        }

        return null;
    }

    private static bool IsNewer(string serverVersion)
    {
        if (!Version.TryParse(serverVersion, out var remote)) return false;
        var local = Assembly.GetEntryAssembly()?.GetName().Version;
        return local is not null && remote > local;
    }
}
