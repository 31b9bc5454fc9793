/*
 * Reads a coding segment in which each byte is stored as several copies at offsets given by the
 * layout, and picks each value by majority vote. Read walks every byte index, collects the copies
 * that fall inside the segment and votes with ChooseMajority. It records a mismatch and a warning
 * whenever the copies disagree.
 */
namespace Comfort.Core.Kw1281;

/// <summary>Копии одного байта в одном сегменте (дамп файлом / блок DUMPED_1C0).</summary>
public sealed record CcmCodingCopyMismatch(
    int ByteIndex,
    IReadOnlyList<byte> Copies,
    byte Chosen,
    int Votes)
{
    /// <summary>
    /// True once at least two copies agree on the chosen value; a single copy, or copies that are
    /// all different, give one vote.
    /// </summary>
    public bool HasMajority => Votes >= 2;

    public string CopiesText => string.Join(", ", Copies.Select(v => $"0x{v:X2}"));

    public string Describe()
        => $"Byte{ByteIndex}: [{CopiesText}] -> {(HasMajority ? $"0x{Chosen:X2} ({Votes}/{Copies.Count})": "нет большинства")}";
}

/// <summary>
/// Общий принцип CCM → VCDS: каждый байт хранится копиями, адреса берутся из <see cref="CcmCodingLayout"/>.
/// Мажоритарный выбор и детекция расхождений копий — единая точка для дампа и блока.
/// </summary>
public sealed record CcmCodingSegment(
    IReadOnlyDictionary<int, byte> Bytes,
    IReadOnlyList<CcmCodingCopyMismatch> Mismatches,
    IReadOnlyList<string> Warnings);

public static class CcmCodingSegmentReader
{
    public static CcmCodingSegment Read(byte[] segment, CcmCodingLayout layout, string label)
    {
        var bytes = new Dictionary<int, byte>();
        var mismatches = new List<CcmCodingCopyMismatch>();
        var warnings = new List<string>();

        // A null or empty segment yields an empty result instead of throwing.
        if (segment == null || segment.Length == 0)
            return new CcmCodingSegment(bytes, mismatches, warnings);

        for (int byteIndex = 0; byteIndex < layout.ByteCount; byteIndex++)
        {
            var copies = new List<byte>(layout.CopyCount);
            for (int copyIdx = 0; copyIdx < layout.CopyCount; copyIdx++)
            {
                int offset = layout.OffsetOf(byteIndex, copyIdx);
                // Offsets past the end are skipped, so a short segment has fewer copies, and a
                // byte with no copies at all is left out of Bytes.
                if (offset >= 0 && offset < segment.Length)
                    copies.Add(segment[offset]);
            }
            if (copies.Count == 0)
                continue;

            byte chosen = ChooseMajority(copies, out int votes);
            // The voted value is stored even without a majority; the missing majority shows only
            // in the mismatch and its warning.
            bytes[byteIndex] = chosen;

            if (AllEqual(copies))
                continue;

            // For copies 0x12, 0x12, 0x34 the choice is 0x12 with 2 votes. For copies 0x12, 0x34
            // each value has 1 vote, so the first one wins and the warning says the write is
            // blocked.
            var mismatch = new CcmCodingCopyMismatch(byteIndex, copies.ToArray(), chosen, votes);
            mismatches.Add(mismatch);
            string resolution = mismatch.HasMajority
                ? $"using 0x{chosen:X2} ({votes} of {copies.Count})"
                : "no majority, write blocked";
            warnings.Add($"{label} Byte{byteIndex}: copies differ [{mismatch.CopiesText}] -> {resolution}");
        }

        return new CcmCodingSegment(bytes, mismatches, warnings);
    }

    private static bool AllEqual(List<byte> values)
    {
        for (int i = 1; i < values.Count; i++)
            if (values[i] != values[0]) return false;
        return true;
    }

    /// <summary>
    /// Значение, которое встречается чаще остальных копий (на равенстве побеждает первый встреченный).
    /// </summary>
    public static byte ChooseMajority(IReadOnlyList<byte> values, out int votes)
    {
        // The list must not be empty, because values[0] is read; Read ensures this by skipping
        // bytes with no copies. Because the choice changes only on a strictly higher count, the
        // earliest value is kept on a tie.
        byte best = values[0];
        int bestVotes = 1;

        for (int i = 0; i < values.Count; i++)
        {
            int count = 0;
            for (int j = 0; j < values.Count; j++)
                if (values[j] == values[i]) count++;
            if (count > bestVotes)
            {
                bestVotes = count;
                best = values[i];
            }
        }

        votes = bestVotes;
        return best;
    }
}
