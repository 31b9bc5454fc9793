namespace Comfort.Updater.Tests;

/// <summary>
/// UpdateCore.Run as the auto mode calls it, with an installer written by the test: a script that
/// takes the /DIR="..." argument the updater passes and puts Comfort's core files there.
/// </summary>
public sealed class UpdateCoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("comfort-updater-").FullName;
    private readonly List<string> _log = [];

    private string Target => Path.Combine(_root, "app");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string WriteInstaller(string body)
    {
        var path = Path.Combine(_root, "ComfortSetup.sh");
        // The prefix takes the target folder out of /DIR=... into $dir before the body runs.
        File.WriteAllText(path, "#!/bin/sh\nfor a in \"$@\"; do case \"$a\" in /DIR=*) dir=\"${a#/DIR=}\";; esac; done\n" + body);
        // The script has to be executable to start as a process; this call throws on Windows.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private UpdateOutcome Run(string installer, string launch = "")
        => UpdateCore.Run(0, installer, Target, launch, _log.Add);

    [Fact]
    public void SuccessfulInstall_DeletesTheInstallerAndRelaunchesTheApp()
    {
        var launched = Path.Combine(_root, "launched");
        var installer = WriteInstaller(
            "mkdir -p \"$dir\"\n" +
            "for f in Comfort.dll Comfort.Core.dll Comfort.runtimeconfig.json; do echo new > \"$dir/$f\"; done\n" +
            $"printf '#!/bin/sh\\ntouch {launched}\\n' > \"$dir/Comfort.exe\"; chmod +x \"$dir/Comfort.exe\"\n");

        var outcome = Run(installer, "Comfort.exe");

        Assert.True(outcome.Ok, string.Join("\n", _log));
        Assert.Null(outcome.Reason);
        Assert.False(File.Exists(installer));
        // The relaunch is not waited on, so this polls for up to ten seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(launched), TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void InstallerThatFailsTwice_IsKeptAndTheExitCodeReported()
    {
        // An installed copy is there, so the outcome tells of the installer and not of missing files.
        Directory.CreateDirectory(Target);
        foreach (var name in new[] { "Comfort.exe", "Comfort.dll", "Comfort.Core.dll", "Comfort.runtimeconfig.json" })
            File.WriteAllText(Path.Combine(Target, name), "old");
        var runsFile = Path.Combine(_root, "runs");
        // Each run appends one line and exits with 3, so the runs can be counted.
        var installer = WriteInstaller($"echo run >> {runsFile}\nexit 3\n");

        var outcome = Run(installer);

        Assert.False(outcome.Ok);
        Assert.Contains("кодом 3", outcome.Reason);
        // Two lines: a failed install is tried once more before giving up.
        Assert.Equal(2, File.ReadAllLines(runsFile).Length);
        Assert.True(File.Exists(installer));
    }

    [Fact]
    public void TargetWithoutTheCoreLibrary_IsReportedIncomplete()
    {
        var installer = WriteInstaller(
            "mkdir -p \"$dir\"\nfor f in Comfort.exe Comfort.dll Comfort.runtimeconfig.json; do echo new > \"$dir/$f\"; done\n");

        var outcome = Run(installer);

        Assert.False(outcome.Ok);
        Assert.Contains("Comfort.Core.dll", outcome.Reason);
        // The first line names only missing files, and Comfort.exe was written.
        Assert.DoesNotContain("Comfort.exe", outcome.Reason!.Split('\n')[0]);
        Assert.True(File.Exists(installer));
    }
}
