/*
 * Builds the update URLs from settings. A non-blank UpdateServerUrl, with trailing slashes
 * removed, replaces the default base, and the debug channel selects version-debug.json.
 */
using Comfort.Core.Settings;

namespace Comfort.Core.Update;

internal static class UpdateConfig
{
    private const string DefaultBaseUrl = "http://203.0.113.10:8765";

    /// <summary>Настройка UpdateServerUrl заменяет адрес по умолчанию.</summary>
    public static string BaseUrl => string.IsNullOrWhiteSpace(SettingsStore.Current.UpdateServerUrl)
        ? DefaultBaseUrl
        : SettingsStore.Current.UpdateServerUrl.TrimEnd('/');
    public const int TimeoutSeconds = 5;

    public static string VersionUrl => SettingsStore.Current.UseDebugUpdateChannel
        ? BaseUrl + "/Comfort/version-debug.json"
        : BaseUrl + "/Comfort/version.json";
}
