using System.Globalization;

namespace Comfort.Core.Kw1281;

/// <summary>One door's mirror-fold bytes and the value that switches folding on.</summary>
public sealed record MirrorFoldProfile(string SideKey, IReadOnlyList<int> Addresses, byte TargetValue);

/// <summary>What a read of a profile's bytes found.</summary>
/// <param name="IsActive">Every address was read and holds the target value.</param>
/// <param name="IsPartial">Some address holds the target value, but not all of them do.</param>
/// <param name="ValuesSummary">The read values as "address=0xVV" pairs; an unread address shows "—".</param>
/// <param name="Values">Address → value of the addresses that were read, in profile order.</param>
public sealed record MirrorFoldStatus(bool IsActive, bool IsPartial, string ValuesSummary,
    IReadOnlyList<KeyValuePair<int, byte>> Values);

/// <summary>
/// Mirror folding of the front doors: the families that have it, each door's fold bytes and the
/// status those bytes give.
/// </summary>
public static class MirrorFoldHelper
{
    /// <summary>The value written to every mirror-fold byte to switch folding on.</summary>
    private const byte ActiveValue = 0x01;

    public static bool IsSupportedFamily(string family)
    {
        var normalized = family?.Trim().ToUpperInvariant();
        return normalized is "1C0" or "1J0";
    }

    /// <summary>
    /// The driver (door 42) and passenger (door 52) profiles of a family. An unsupported family has
    /// none, unless compatibility is ignored: then it is treated as 1C0, as unknown families are
    /// elsewhere.
    /// </summary>
    public static IReadOnlyList<MirrorFoldProfile> GetProfiles(string family, bool ignoreCompatibility = false)
    {
        var normalized = family?.Trim().ToUpperInvariant();
        if (normalized == "1J0")
            return [Profile1J0("driver", CcmCodingUnit.DoorFrontLeft), Profile1J0("passenger", CcmCodingUnit.DoorFrontRight)];
        if (normalized == "1C0" || ignoreCompatibility)
            return [Profile1C0("driver", CcmCodingUnit.DoorFrontLeft), Profile1C0("passenger", CcmCodingUnit.DoorFrontRight)];
        return [];
    }

    /// <summary>Every mirror-fold address of a family, ascending; empty for an unknown family.</summary>
    public static IReadOnlyList<int> GetKnownAddresses(string family) =>
        GetProfiles(family).SelectMany(p => p.Addresses).Order().ToList();

    /// <summary>The one range that covers all of a profile's addresses, lowest to highest.</summary>
    public static (int Start, int Length) GetReadSpan(MirrorFoldProfile profile)
    {
        var start = profile.Addresses.Min();
        return (start, profile.Addresses.Max() - start + 1);
    }

    /// <summary>
    /// Status of a profile from bytes read from <paramref name="start"/>; addresses past the end
    /// of a short read count as unread, so they keep the status from being active.
    /// </summary>
    public static MirrorFoldStatus Evaluate(MirrorFoldProfile profile, int start, byte[] bytes)
    {
        var values = new List<KeyValuePair<int, byte>>();
        var parts = new List<string>();
        foreach (var address in profile.Addresses)
        {
            var offset = address - start;
            if (offset < 0 || offset >= bytes.Length)
            {
                parts.Add(address.ToString(CultureInfo.InvariantCulture) + "=—");
                continue;
            }

            values.Add(new(address, bytes[offset]));
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{address}=0x{bytes[offset]:X2}"));
        }

        var atTarget = values.Count(v => v.Value == profile.TargetValue);
        var active = atTarget == profile.Addresses.Count;
        return new MirrorFoldStatus(active, atTarget > 0 && !active, string.Join(", ", parts), values);
    }

    /// <summary>
    /// 1C0 doors: the byte after each of the three door coding copies in the door's window
    /// (window + 0x29, + 0x56, + 0x83).
    /// </summary>
    private static MirrorFoldProfile Profile1C0(string side, CcmCodingUnit door)
    {
        var first = CcmCodingUnits.DoorWindow(door) + CcmCodingUnits.DoorCodingOffset + CcmCodingUnits.DoorCodingByteCount;
        return new(side, [first, first + CcmCodingUnits.DoorCopyStride, first + (2 * CcmCodingUnits.DoorCopyStride)], ActiveValue);
    }

    /// <summary>1J0 doors keep a single coding byte, and the mirror-fold byte follows it (window + 0x1B5).</summary>
    private static MirrorFoldProfile Profile1J0(string side, CcmCodingUnit door) =>
        new(side, [CcmCodingUnits.DoorWindow(door) + CcmCodingUnits.DoorCodingOffset1J0 + 1], ActiveValue);
}
