namespace Comfort.Core.Kw1281;

/// <summary>
/// Inverse of CodingWrite: from a raw comfort 0x21 dump, rebuild the physical
/// EEPROM bytes for every 1C0/1J0 group. Pure — no I/O.
/// </summary>
public sealed record EasyCcmCodingByte(int ByteIndex, byte Value, IReadOnlyList<byte> Copies)
{
    /// <summary>True when the physical copies disagree — majority was chosen.</summary>
    public bool CopiesDiffer => Copies.Distinct().Count() > 1;

    public string CopiesText => string.Join(", ", Copies.Select(v => $"0x{v:X2}"));
}

public static class EasyCcmCodingReader
{
    private const int CopyCount = 3;

    /// <summary>1J0 has 3 back-to-back blocks of ByteCount bytes; 1C0 interleaves copies per byte.</summary>
    private static bool IsBlockLayout(string? family)
        => string.Equals(family?.Trim(), "1J0", StringComparison.OrdinalIgnoreCase);

    /// <param name="byteCount">Number of distinct physical bytes.</param>
    public static IReadOnlyList<EasyCcmCodingByte> Parse(byte[]? raw, string? family, int byteCount)
    {
        var result = new List<EasyCcmCodingByte>();
        if (raw is null || raw.Length == 0 || byteCount <= 0)
            return result;

        for (int i = 0; i < byteCount; i++)
        {
            var copies = new List<byte>(CopyCount);
            for (int copy = 0; copy < CopyCount; copy++)
            {
                // Example with byteCount 4: for 1J0, copy 2 of byte 1 is at index 9, and for 1C0
                // it is at index 5.
                int idx = IsBlockLayout(family) ? copy * byteCount + i : i * CopyCount + copy;
                // A short dump yields fewer than three copies for the last bytes instead of
                // failing.
                if (idx >= raw.Length)
                    break;
                copies.Add(raw[idx]);
            }

            // The loop stops at the first byte that has no copies, so the result can be shorter
            // than byteCount.
            if (copies.Count == 0)
                break;

            result.Add(new EasyCcmCodingByte(i, ChooseMajority(copies), copies));
        }

        return result;
    }

    /// <summary>Majority vote; ties keep the first copy.</summary>
    public static byte ChooseMajority(IReadOnlyList<byte> copies)
    {
        // Example: copies [A, B, B] give B; copies [A, B, C] keep A because no count beats 1.
        byte chosen = copies[0];
        int chosenCount = 1;
        foreach (byte candidate in copies)
        {
            int count = copies.Count(v => v == candidate);
            if (count > chosenCount)
            {
                chosen = candidate;
                chosenCount = count;
            }
        }

        return chosen;
    }

    /// <summary>Human-readable lines for bytes whose physical copies disagreed (0x21 reliability).</summary>
    public static IReadOnlyList<string> DescribeMismatches(IReadOnlyList<EasyCcmCodingByte> bytes, string family)
    {
        // Any family other than 1J0 is labelled 1C0, including unknown families.
        string familyText = IsBlockLayout(family) ? "1J0" : "1C0";
        return bytes.Where(b => b.CopiesDiffer)
            .Select(b => $"{familyText} Byte{b.ByteIndex}: copies mismatch [{b.CopiesText}] -> chosen 0x{b.Value:X2}")
            .ToList();
    }
}
