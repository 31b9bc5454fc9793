using Comfort.Core.Settings;
using Comfort.Core.Update;
using Comfort.Stubs.UpdateServer;

namespace Comfort.Core.Tests;

public class UpdateTests
{
    [Fact]
    public async Task Check_FindsNewerVersion_AndDownloadWritesTheInstaller()
    {
        var root = Directory.CreateTempSubdirectory("comfort-update-");
        try
        {
            var url = Loopback.FreeUrl();
            Directory.CreateDirectory(Path.Combine(root.FullName, "www", "Comfort"));
            File.WriteAllText(Path.Combine(root.FullName, "www", "Comfort", "version.json"),
                $$"""{"version":"999.0","url":"{{url}}Comfort/ComfortSetup.exe"}""");
            File.WriteAllBytes(Path.Combine(root.FullName, "www", "Comfort", "ComfortSetup.exe"), [1, 2, 3]);
            using var server = UpdateServerStandIn.Start(Path.Combine(root.FullName, "www"), url);
            SettingsStore.Current.UpdateServerUrl = url;

            var info = await UpdateChecker.CheckAsync();
            var path = await UpdateDownloader.DownloadAsync(info!.Url, Path.Combine(root.FullName, "dl"), "setup.exe");

            Assert.Equal("999.0", info.Version);
            // The saved name comes from the URL, not from the "setup.exe" passed in.
            Assert.Equal(Path.Combine(root.FullName, "dl", "ComfortSetup.exe"), path);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
        }
        finally
        {
            root.Delete(recursive: true);
        }
    }
}
