using Comfort.Core.DumpEditor;

namespace Comfort.Core.Tests;

public sealed class DumpSearchTests
{
    /// <summary>
    /// Bytes 01 02 occur at index 1 and index 4, so a search from 0 finds two matches and then has
    /// to wrap.
    /// </summary>
    private static readonly byte[] Data = [0xAA, 0x01, 0x02, 0xBB, 0x01, 0x02, 0xCC];
    private static readonly byte[] Pattern = [0x01, 0x02];

    [Fact]
    public void FindNext_FindsAtOrAfterStartAndContinuesPastTheMatch()
    {
        var first = DumpSearch.FindNext(Data, Pattern, 0, wrap: true);
        // Starting past the first match finds the second copy at 4 rather than index 1 again.
        var second = DumpSearch.FindNext(Data, Pattern, DumpSearch.NextStart(first.Index, Pattern.Length), wrap: true);

        Assert.Equal(new DumpSearchResult(1, false), first);
        Assert.Equal(new DumpSearchResult(4, false), second);
    }

    [Fact]
    public void PastTheLastMatch_TheSearchWrapsOnlyWhenAsked()
    {
        // Index 5 is past the last match at 4: wrapping gives 1 with the wrapped flag set, and
        // without wrap nothing is found.
        Assert.Equal(new DumpSearchResult(1, true), DumpSearch.FindNext(Data, Pattern, 5, wrap: true));
        Assert.False(DumpSearch.FindNext(Data, Pattern, 5, wrap: false).Found);
    }

    [Fact]
    public void APatternMissingFromTheDump_IsNotFound()
    {
        Assert.False(DumpSearch.FindNext(Data, [0x02, 0x01], 0, wrap: true).Found);
    }

    [Fact]
    public void Fill_ChangesAndMarksOnlyDifferingBytesInsideTheBuffer()
    {
        byte[] data = [0x00, 0x11, 0x00, 0x22];
        var changed = new bool[4];

        // Index 9 is outside the four-byte buffer and is skipped, and byte 0 already holds 0x00,
        // so only bytes 1 and 3 change; the range spans 1 to 3.
        var range = DumpBufferEdits.Fill(data, changed, [0, 1, 3, 9], 0x00);

        Assert.Equal(new DumpEditRange(1, 3), range);
        Assert.Equal(new byte[4], data);
        Assert.Equal([false, true, false, true], changed);
        // Nothing differs any more, so a repeated fill reports no range.
        Assert.False(DumpBufferEdits.Fill(data, changed, [0, 1], 0x00).Any);
    }
}
