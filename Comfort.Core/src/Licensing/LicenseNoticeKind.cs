namespace Comfort.Core.Licensing;

/// <summary>What a startup licence notice reports.</summary>
public enum LicenseNoticeKind
{
    Expired,
    Revoked,
    Suspended,
    Banned,
    LaunchesExceeded
}
