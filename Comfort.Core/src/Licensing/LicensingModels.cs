/*
 * Data shapes for licensing: a license kind enum, a request record that describes a machine by
 * hash plus two field maps, a payload record, and an envelope that pairs a payload with its
 * base64url signature text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Comfort.Core.Licensing;

public enum LicenseKind
{
    Trial = 1,
    Standard = 2,
    Pro = 3,
    Lifetime = 4,
    Admin = 99
}

public sealed record LicenseRequestInfo(
    int Version,
    DateTime RequestedAtUtc,
    string MachineHash,
    IReadOnlyDictionary<string, string> StableFields,
    IReadOnlyDictionary<string, string> ExtendedFields);

/// <summary>
/// The expiry, duration, launch-count and notes parameters default to null, so a caller can pass
/// only the identity and issue fields.
/// </summary>
public sealed record LicensePayload(
    int Version,
    string LicenseId,
    LicenseKind Kind,
    string LicensedTo,
    string MachineHash,
    DateTime IssuedAtUtc,
    DateTime? ExpiresAtUtc = null,
    int? DurationDays = null,
    int? MaxLaunches = null,
    string? Notes = null);

public sealed record LicenseEnvelope(
    LicensePayload Payload,
    string SignatureBase64Url);
