using Comfort.Core.Settings;

namespace Comfort.Core.Update;

internal static class UpdateConfig
{
    public const string BaseUrl = "http://203.0.113.10:8765";
    public const int TimeoutSeconds = 5;

    public static string VersionUrl => SettingsStore.Current.UseDebugUpdateChannel
        ? BaseUrl + "/Comfort/version-debug.json"
        : BaseUrl + "/Comfort/version.json";
}
