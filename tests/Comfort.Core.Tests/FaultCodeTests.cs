using Comfort.Core.Kw1281;

namespace Comfort.Core.Tests;

public class FaultCodeTests
{
    [Fact]
    public void FaultBlock_IsParsedBetweenHeaderAndEnd()
    {
        // Only rows after "Fault codes:" and before "Sending EndCommunication" count, so the rows
        // at both ends are dropped.
        const string output = """
            Sending ReadIdent
            00999 - 01-00 - noise before the block
            Fault codes:
            00778 - 27-10 - Ignition switched off
            garbled row
            Sending EndCommunication
            01044 - 01-00
            """;

        var codes = FaultCodeReader.Parse(output, out var headerFound);

        Assert.True(headerFound);
        // An unparsable row is still kept, with empty code and status and only its raw text.
        Assert.Equal(new[] { ("00778", "27-10", "00778 - 27-10 - Ignition switched off"), ("", "", "garbled row") },
            codes.Select(c => (c.Code, c.StatusCode, c.Raw)));
    }

    [Fact]
    public void EmptyBlock_IsASuccessfulRead_AndNoHeaderIsNot()
    {
        // A header with no rows is a successful empty read; no header at all means the read
        // failed.
        var empty = FaultCodeReader.Parse("Fault codes:\nNo fault codes found\n", out var emptyHeader);
        var none = FaultCodeReader.Parse("Connection failed\n", out var noHeader);

        Assert.True(emptyHeader);
        Assert.Empty(empty);
        Assert.False(noHeader);
        Assert.Empty(none);
    }
}
