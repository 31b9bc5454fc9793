using Comfort.Core.Diagnostics;
using Comfort.Core.Settings;

namespace Comfort.Core.Tests;

public sealed class ActionLogFileTests : IDisposable
{
    /// <summary>
    /// A fresh directory per test instance keeps each test's log apart from the others.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "comfort-actionlog-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The settings are process-wide, so their values are captured here and Dispose puts them back
    /// after a test changes them.
    /// </summary>
    private readonly bool _enabled = SettingsStore.Current.FileLoggingEnabled;
    private readonly int _maxBytes = SettingsStore.Current.LogMaxBytes;

    public void Dispose()
    {
        SettingsStore.Current.FileLoggingEnabled = _enabled;
        SettingsStore.Current.LogMaxBytes = _maxBytes;
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void Entries_AreAppendedAndReadBackNewestFirst()
    {
        SettingsStore.Current.FileLoggingEnabled = true;
        ActionLogFile.AppendEntry(_dir, "UI", "first");
        ActionLogFile.AppendEntry(_dir, "Airbag", "second");

        var lines = ActionLogFile.ReadRecent(_dir).ToList();

        Assert.Equal(2, lines.Count);
        // AppendEntry adds a time and the category in brackets, while Append (used below) stores
        // the bare text.
        Assert.Matches(@"^\[\d\d:\d\d:\d\d\] \[Airbag\] second$", lines[0]);
        Assert.EndsWith("[UI] first", lines[1]);
    }

    [Fact]
    public void ReadBack_StopsAtTheRecent200Lines()
    {
        SettingsStore.Current.FileLoggingEnabled = true;
        for (int i = 0; i < 205; i++)
            ActionLogFile.Append(_dir, "line " + i);

        var lines = ActionLogFile.ReadRecent(_dir).ToList();

        Assert.Equal(200, lines.Count);
        Assert.Equal("line 204", lines[0]);
        Assert.Equal("line 5", lines[^1]);
    }

    [Fact]
    public void OverTheSizeLimit_OnlyWholeNewestLinesStay()
    {
        SettingsStore.Current.FileLoggingEnabled = true;
        SettingsStore.Current.LogMaxBytes = 100;
        for (int i = 0; i < 20; i++)
            ActionLogFile.Append(_dir, $"entry number {i:D2}");

        // Trimming drops whole old lines, so no cut-off fragment is left at the start.
        Assert.True(new FileInfo(ActionLogFile.GetPath(_dir)).Length <= 100);
        var lines = ActionLogFile.ReadRecent(_dir).ToList();
        Assert.Equal("entry number 19", lines[0]);
        Assert.All(lines, l => Assert.Matches(@"^entry number \d\d$", l));
    }

    [Fact]
    public void WithFileLoggingOff_NothingIsWritten_AndAMissingLogReadsEmpty()
    {
        SettingsStore.Current.FileLoggingEnabled = false;
        ActionLogFile.Append(_dir, "hidden");

        // With logging off, the file is not even created.
        Assert.False(File.Exists(ActionLogFile.GetPath(_dir)));
        Assert.Empty(ActionLogFile.ReadRecent(_dir));
    }
}
