using Comfort.Core.Settings;

namespace Comfort.Core.Licensing;

/// <summary>Checks the licence code kept in the settings.</summary>
public static class LicenseManager
{
    public static LicenseValidationResult? StartupResult { get; set; }

    public static LicenseValidationResult Evaluate(AppSettings settings, bool launchAlreadyRecorded)
        => throw new NotImplementedException();

    public static LicenseValidationResult Evaluate(AppSettings settings, DateTime utcNow, bool consumeLaunch = false,
        bool persistUsageState = true)
        => throw new NotImplementedException();

    public static LicenseRequestInfo CreateRequestInfo() => throw new NotImplementedException();

    public static string FormatRequestText(LicenseRequestInfo info) => throw new NotImplementedException();

    public static string? GetLicensedUserName(AppSettings settings) => throw new NotImplementedException();

    public static LicensePayload? TryPeekPayload(string? licenseCode) => throw new NotImplementedException();

    public static string? TryPeekLicenseId(string? licenseCode) => throw new NotImplementedException();
}
