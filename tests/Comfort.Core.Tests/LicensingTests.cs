using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Comfort.Core.Licensing;
using Comfort.Core.Settings;
using Comfort.Stubs.LicenseServer;

namespace Comfort.Core.Tests;

// Settings here are objects of the tests' own, never SettingsStore.Current being saved: no test
// writes the user's settings file. The server settings point at stand-ins on 127.0.0.1.
public class LicensingTests
{
    [Fact]
    public async Task Startup_without_code_against_refusing_server_stays_unlicensed()
    {
        var url = Loopback.FreeUrl();
        using var server = LicenseServerStandIn.Start(url);
        SettingsStore.Current.LicenseServerUrl = url;
        var settings = SettingsStore.Current;
        settings.LicenseCode = null;
        LicenseManager.StartupResult = null;

        var notice = await LicenseStartup.RunAsync(settings);

        Assert.Null(notice);
        Assert.Null(settings.LicenseCode);
        Assert.False(HiddenFeatureAccess.IsUnlocked(settings));
    }

    [Fact]
    public async Task Server_check_goes_to_the_configured_server()
    {
        var url = Loopback.FreeUrl();
        using var server = LicenseServerStandIn.Start(url);
        SettingsStore.Current.LicenseServerUrl = url;

        var result = await LicenseServerChecker.CheckAsync("L-1", "HASH", "code", 0);

        Assert.Equal(LicenseServerStatus.Banned, result?.ParsedStatus);
    }

    [Theory]
    [InlineData("@@@")] // not base64url
    [InlineData("e30")] // "{}": JSON without payload or signature
    public void Malformed_code_is_invalid_format(string code)
    {
        var result = LicenseManager.Evaluate(new AppSettings { LicenseCode = code }, DateTime.UtcNow, persistUsageState: false);

        Assert.Equal(LicenseValidationStatus.InvalidFormat, result.Status);
        Assert.Null(LicenseManager.TryPeekPayload(code));
    }

    [Fact]
    public void Decoded_code_ends_at_missing_public_key_without_counting_a_launch()
    {
        var settings = new AppSettings { LicenseCode = CodeForThisMachine() };

        var result = LicenseManager.Evaluate(settings, DateTime.UtcNow, consumeLaunch: true);

        Assert.Equal(LicenseValidationStatus.PublicKeyNotConfigured, result.Status);
        Assert.Equal("Tester", result.Payload?.LicensedTo);
        Assert.Equal("L-1", LicenseManager.TryPeekLicenseId(settings.LicenseCode));
        Assert.Equal(0, settings.LicenseLaunchCount);
        Assert.Null(settings.LicenseCodeHash);
    }

    [Fact]
    public void Stored_block_is_reported()
    {
        var settings = new AppSettings { LicenseCode = CodeForThisMachine(), LicenseBlockedUtc = "2024-01-01T00:00:00Z" };

        var result = LicenseManager.Evaluate(settings, launchAlreadyRecorded: false);

        Assert.Equal(LicenseValidationStatus.Blocked, result.Status);
    }

    [Fact]
    public void Clock_rolled_back_over_a_day_blocks_and_the_block_stays()
    {
        var now = DateTime.UtcNow;
        var lagging = new AppSettings { LicenseCode = CodeForThisMachine(), LicenseLastRunUtc = now.AddHours(12).ToString("O") };
        var rolledBack = new AppSettings { LicenseCode = lagging.LicenseCode, LicenseLastRunUtc = now.AddDays(2).ToString("O") };

        var first = LicenseManager.Evaluate(rolledBack, now);
        rolledBack.LicenseLastRunUtc = null;
        var second = LicenseManager.Evaluate(rolledBack, now, persistUsageState: false);

        Assert.Equal(LicenseValidationStatus.PublicKeyNotConfigured, LicenseManager.Evaluate(lagging, now).Status);
        Assert.Equal(LicenseValidationStatus.BlockedClockRollback, first.Status);
        Assert.Equal(LicenseValidationStatus.BlockedClockRollback, second.Status);
    }

    /// <summary>An unsigned code for this machine: it decodes, but no key can verify it.</summary>
    private static string CodeForThisMachine()
    {
        var payload = new LicensePayload(1, "L-1", LicenseKind.Standard, "Tester",
            LicenseManager.CreateRequestInfo().MachineHash, DateTime.UtcNow);
        return Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new LicenseEnvelope(payload, "c2ln")));
    }
}

internal static class Loopback
{
    /// <summary>A base URL on 127.0.0.1 with a port that was free a moment ago.</summary>
    public static string FreeUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }
}
