namespace Comfort.Core.Licensing
{
    internal static class LicenseConfig
    {
        /// <summary>
        /// All three license endpoints derive from this base, so changing it moves every one of
        /// them.
        /// </summary>
        private const string ServerBase = "http://203.0.113.10:8766";
        public const string LicenseCheckUrl = ServerBase + "/license/check";
        public const string LicenseReportUrl = ServerBase + "/license/report";
        public const string LicenseFetchUrl = ServerBase + "/license/fetch";
    }
}
