/*
 * Result labels for licensing: LicenseValidationStatus names outcomes of checking a license
 * locally, while LicenseServerStatus names states a license server reports, plus Offline.
 */
namespace Comfort.Core.Licensing
{
    public enum LicenseValidationStatus
    {
        NoLicense,
        InvalidFormat,
        InvalidSignature,
        PublicKeyNotConfigured,
        HardwareMismatch,
        Expired,
        LaunchLimitReached,
        BlockedClockRollback,
        Blocked,
        Valid
    }

    public enum LicenseServerStatus
    {
        Offline,
        Active,
        Revoked,
        Suspended,
        Banned,
        LaunchesExceeded,
        NotFound
    }
}
