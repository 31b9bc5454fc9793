using Comfort.Core.Settings;

namespace Comfort.Core.Licensing
{
    internal static class LicenseConfig
    {
        private const string DefaultServerBase = "http://203.0.113.10:8766";

        /// <summary>
        /// All three license endpoints derive from this base, so changing it moves every one of
        /// them. In Debug builds (tests, tries) the LicenseServerUrl setting replaces the default
        /// address; a Release build always uses the default.
        /// </summary>
#if DEBUG
        private static string ServerBase => string.IsNullOrWhiteSpace(SettingsStore.Current.LicenseServerUrl)
            ? DefaultServerBase
            : SettingsStore.Current.LicenseServerUrl.TrimEnd('/');
#else
        private static string ServerBase => DefaultServerBase;
#endif
        public static string LicenseCheckUrl => ServerBase + "/license/check";
        public static string LicenseReportUrl => ServerBase + "/license/report";
        public static string LicenseFetchUrl => ServerBase + "/license/fetch";
    }
}
