namespace Comfort.Core.Kw1281;

public readonly record struct CodingBitRef(int ByteIndex, int Bit, bool Inverted);

public sealed record CodingComboBit(string Tag, int ByteIndex, int Bit, string FallbackLabel);

/// <summary>Logical tags from the coding checkboxes' <c>Tag</c> attributes in ComfortWindow.xaml (<c>default → BN:inv</c>) shared by coding readers.</summary>
public static class CodingBitTags
{
    /// <summary>
    /// These tags carry a word instead of a bit number, so TryParse rejects them and they are
    /// resolved through FindCombo with fixed byte and bit positions.
    /// </summary>
    public static IReadOnlyList<CodingComboBit> ComboBits { get; } =
    [
        new("B2:Steering", 2, 4, "Steering"),
        new("B0:HatchType", 0, 5, "Rear hatch unlock type"),
        new("B0:CarTypeBit4", 0, 4, "Car type (platform)"),
        new("B0:CarTypeBit1", 0, 1, "Car type (line)"),
    ];

    /// <summary>
    /// Tag matching is exact and case-sensitive, unlike the case-insensitive "B" prefix in
    /// TryParse.
    /// </summary>
    public static CodingComboBit? FindCombo(string? tag)
        => tag is null ? null : ComboBits.FirstOrDefault(c => c.Tag == tag);

    /// <summary>
    /// Accepts "B&lt;byte&gt;:&lt;bit&gt;[:inv]", e.g. "B2:4:inv" gives ByteIndex 2, Bit 4,
    /// Inverted true. The bit must be 0..7; the byte index is not range-checked and may be
    /// negative.
    /// </summary>
    public static bool TryParse(string? tag, out CodingBitRef bitRef)
    {
        // bitRef is default (byte 0, bit 0, not inverted) on every false return, so callers must
        // check the result before using it.
        bitRef = default;
        if (string.IsNullOrWhiteSpace(tag))
            return false;
        var parts = tag.Split(':');
        if (parts.Length < 2)
            return false;
        // The "B" check ignores case, so "b0:1" parses the same as "B0:1".
        if (!parts[0].StartsWith("B", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!int.TryParse(parts[0][1..], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var b))
            return false;
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var bit) || bit < 0 || bit > 7)
            return false;
        // A third part other than "inv" is ignored rather than rejected, and any parts after the
        // third are ignored too.
        var inv = parts.Length >= 3 && parts[2].Equals("inv", StringComparison.OrdinalIgnoreCase);
        bitRef = new CodingBitRef(b, bit, inv);
        return true;
    }

    public static bool GetBit(byte value, int bit) => (value & (1 << bit)) != 0;

    /// <summary>
    /// The cast back to byte drops the high bits that ~ sets, e.g. SetBit(0xFF, 4, false) gives
    /// 0xEF.
    /// </summary>
    public static byte SetBit(byte value, int bit, bool set)
        => (byte)(set ? value | (1 << bit) : value & ~(1 << bit));
}

/// <summary>
/// One coding byte the operator asked to change. <c>OldValue</c> is the byte that was
/// actually read from the cluster during this session (kept for the audit log); when the
/// read raced and couldn't be captured, <c>HasOriginal</c> is <c>false</c> and only the
/// post-write verification can confirm the write itself.
/// </summary>
public sealed record CodingChange(int ByteIndex, bool HasOriginal, byte OldValue, byte NewValue);

/// <summary>
/// Full write plan for one cluster session: the coding bytes the operator asked to change,
/// plus the derived mirror-fold writes and the copy-pair mismatches that block writing.
/// </summary>
public sealed record CodingWritePlan(
    IReadOnlyList<CodingChange> Changes,
    IReadOnlyList<MirrorFoldWrite> Writes,
    IReadOnlyList<CcmCodingCopyMismatch> Blockers)
{
    /// <summary>Operator-requested changes only. Empty when the request was vacuous (already matches).</summary>
    public IReadOnlyList<CodingChange> Changes { get; init; } = Changes;

    /// <summary>Mirror-fold writes the snapshot identified.</summary>
    public IReadOnlyList<MirrorFoldWrite> Writes { get; init; } = Writes;

    /// <summary>
    /// Copy-group byte pairs that read unequal, if any. Any entry blocks the write paths.
    /// </summary>
    public IReadOnlyList<CcmCodingCopyMismatch> Blockers { get; init; } = Blockers;

    /// <summary>Convenience for plans without blockers.</summary>
    public CodingWritePlan(
        IReadOnlyList<CodingChange> changes,
        IReadOnlyList<MirrorFoldWrite> writes)
        : this(changes, writes, Array.Empty<CcmCodingCopyMismatch>())
    {
    }

    /// <summary>Whether this plan changes anything at all.</summary>
    public bool HasChanges => Changes.Count > 0;

    /// <summary>True when the byte-pair safety gate blocks write paths.</summary>
    public bool IsBlocked => Blockers.Count > 0;
}
