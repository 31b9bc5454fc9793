namespace Comfort.Core.DumpEditor;

/// <summary>
/// Span of bytes a dump-editor edit actually changed; First/Last are -1 when none changed.
/// </summary>
public readonly record struct DumpEditRange(int First, int Last)
{
    public bool Any => First >= 0;
}

/// <summary>
/// Buffer edits of the dump editor (Space/Delete zeroes the selected cells).
/// </summary>
public static class DumpBufferEdits
{
    /// <summary>
    /// Sets every listed byte to <paramref name="value"/> and marks it in <paramref name="changed"/>.
    /// Bytes that already hold the value are neither marked nor counted in the range; indices
    /// outside the buffer are skipped.
    /// </summary>
    public static DumpEditRange Fill(byte[] data, bool[] changed, IEnumerable<int> indices, byte value)
    {
        int first = -1, last = -1;
        foreach (int i in indices)
        {
            if ((uint)i >= (uint)data.Length || data[i] == value)
                continue;

            data[i] = value;
            if ((uint)i < (uint)changed.Length) changed[i] = true;
            if (first < 0 || i < first) first = i;
            if (i > last) last = i;
        }
        return new DumpEditRange(first, last);
    }
}
