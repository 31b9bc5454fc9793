namespace Comfort.Core.DumpEditor;

/// <summary>
/// Find / Find Next of the dump editor: a byte pattern searched forward from the caret.
/// </summary>
public static class DumpSearch
{
    /// <summary>
    /// The first match at or after <paramref name="start"/>; with <paramref name="wrap"/> and no
    /// match there, the search starts over from offset 0 and a hit is marked Wrapped.
    /// An empty pattern or buffer finds nothing.
    /// </summary>
    public static DumpSearchResult FindNext(byte[] data, byte[] pattern, int start, bool wrap)
    {
        if (data.Length == 0 || pattern.Length == 0 || pattern.Length > data.Length)
            return new DumpSearchResult(-1, false);

        int index = IndexOf(data, pattern, Math.Max(0, start));
        if (index >= 0)
            return new DumpSearchResult(index, false);
        if (!wrap)
            return new DumpSearchResult(-1, false);

        // Nothing was found at or after start, so any hit from 0 lies before it.
        index = IndexOf(data, pattern, 0);
        return new DumpSearchResult(index, index >= 0);
    }

    /// <summary>
    /// Where Find Next continues: just past the match, so it is not found again; e.g. a 2-byte
    /// match at 0x10 continues at 0x12.
    /// </summary>
    public static int NextStart(int index, int patternLength) => index + patternLength;

    private static int IndexOf(byte[] data, byte[] pattern, int start)
    {
        if (start >= data.Length)
            return -1;
        int i = data.AsSpan(start).IndexOf(pattern);
        return i < 0 ? -1 : start + i;
    }
}
