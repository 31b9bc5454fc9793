/*
 * Record that pairs a machine hash with stable and extended field maps and the UTC time of the
 * request.
 */
namespace Comfort.Core.Licensing;

public sealed record MachineFingerprintInfo(
    DateTime RequestedAtUtc,
    string MachineHash,
    IReadOnlyDictionary<string, string> StableFields,
    IReadOnlyDictionary<string, string> ExtendedFields);
