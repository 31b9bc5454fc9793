/*
 * Immutable outcome of a license validation, carrying payload, dates, launch counts and machine
 * details. IsValid is true only for Valid status.
 */
using Comfort.Core.Diagnostics;

namespace Comfort.Core.Licensing;

public sealed record LicenseValidationResult(
    LicenseValidationStatus Status,
    LicensePayload? Payload,
    DateTime? ActivationAtUtc,
    DateTime? EffectiveExpiryUtc,
    int LaunchesUsed,
    int? LaunchesRemaining,
    MachineFingerprintInfo MachineInfo,
    string? Detail = null)
{
    public bool IsValid => Status == LicenseValidationStatus.Valid;
}
