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
    // A start with a code would show the refusal best, but it saves the settings file; the check it
    // makes is run here directly instead.
    [Fact]
    public async Task StartupWithoutCode_StaysUnlicensed_AndTheServerCheckGoesToTheConfiguredServer()
    {
        var url = Loopback.FreeUrl();
        using var server = LicenseServerStandIn.Start(url);
        SettingsStore.Current.LicenseServerUrl = url;
        var settings = SettingsStore.Current;
        settings.LicenseCode = null;
        LicenseManager.StartupResult = null;

        var notice = await LicenseStartup.RunAsync(settings);
        var check = await LicenseServerChecker.CheckAsync("L-1", "HASH", "code", 0);

        Assert.Null(notice);
        Assert.Null(settings.LicenseCode);
        Assert.False(HiddenFeatureAccess.IsUnlocked(settings));
        Assert.Equal(LicenseServerStatus.Banned, check?.ParsedStatus);
    }

    [Theory]
    [InlineData("@@@")] // not base64url
    [InlineData("e30")] // "{}": JSON without payload or signature
    public void MalformedCode_IsInvalidFormat(string code)
    {
        var result = LicenseManager.Evaluate(new AppSettings { LicenseCode = code }, DateTime.UtcNow, persistUsageState: false);

        Assert.Equal(LicenseValidationStatus.InvalidFormat, result.Status);
        Assert.Null(LicenseManager.TryPeekPayload(code));
    }

    [Fact]
    public void DecodedCode_EndsAtMissingPublicKeyWithoutCountingALaunch()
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
    public void StoredBlock_IsReported()
    {
        var settings = new AppSettings { LicenseCode = CodeForThisMachine(), LicenseBlockedUtc = "2024-01-01T00:00:00Z" };

        var result = LicenseManager.Evaluate(settings, launchAlreadyRecorded: false);

        Assert.Equal(LicenseValidationStatus.Blocked, result.Status);
    }

    [Fact]
    public void ClockRolledBackOverADay_BlocksAndTheBlockStays()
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
