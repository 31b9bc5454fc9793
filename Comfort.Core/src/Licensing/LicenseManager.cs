using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Comfort.Core.Settings;

namespace Comfort.Core.Licensing;

/// <summary>
/// Checks the licence code kept in the settings. The code is the base64url form of a
/// LicenseEnvelope in JSON; the signature covers the UTF-8 JSON text of its Payload.
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// ECDSA P-256 public key (SubjectPublicKeyInfo, base64) that signatures are checked against.
    /// This build is configured with none, so every code that decodes ends in PublicKeyNotConfigured.
    /// </summary>
    private const string PublicKeyBase64 = "";

    /// <summary>The system clock may lag the last recorded run by up to a day before the licence is blocked.</summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromDays(1);

    private const string ClockRollbackReason = "clock_rollback";

    public static LicenseValidationResult? StartupResult { get; set; }

    /// <summary>
    /// Checks without counting a launch or changing the stored state. When the current launch is
    /// not recorded yet, it still has to fit within the launch limit.
    /// </summary>
    public static LicenseValidationResult Evaluate(AppSettings settings, bool launchAlreadyRecorded)
        => Evaluate(settings, DateTime.UtcNow, consumeLaunch: false, persistUsageState: false,
            launchPending: !launchAlreadyRecorded);

    /// <summary>
    /// consumeLaunch counts this launch when the licence is valid. persistUsageState writes the
    /// usage state (activation, last run, launches, block) into the settings and saves them
    /// when they are SettingsStore.Current; without it the settings are left untouched.
    /// </summary>
    public static LicenseValidationResult Evaluate(AppSettings settings, DateTime utcNow, bool consumeLaunch = false,
        bool persistUsageState = true)
        => Evaluate(settings, utcNow, consumeLaunch, persistUsageState, launchPending: consumeLaunch);

    private static LicenseValidationResult Evaluate(AppSettings settings, DateTime utcNow, bool consumeLaunch,
        bool persistUsageState, bool launchPending)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var machine = MachineFingerprintCollector.Collect(utcNow);
        LicenseValidationResult Result(LicenseValidationStatus status, LicensePayload? payload = null) =>
            new(status, payload, null, null, 0, null, machine);

        var code = settings.LicenseCode?.Trim();
        if (string.IsNullOrEmpty(code))
            return Result(LicenseValidationStatus.NoLicense);

        if (!TryDecode(code, out var envelope, out var signedBytes))
            return Result(LicenseValidationStatus.InvalidFormat);
        var payload = envelope.Payload;

        // A stored block and the clock rule hold whatever the code's signature says.
        if (!string.IsNullOrWhiteSpace(settings.LicenseBlockedUtc))
            return Result(settings.LicenseBlockedReason == ClockRollbackReason
                ? LicenseValidationStatus.BlockedClockRollback
                : LicenseValidationStatus.Blocked, payload);

        var lastRun = ParseUtc(settings.LicenseLastRunUtc);
        if (lastRun > utcNow + ClockRollbackTolerance)
        {
            if (persistUsageState)
            {
                settings.LicenseBlockedUtc = FormatUtc(utcNow);
                settings.LicenseBlockedReason = ClockRollbackReason;
                Save(settings);
            }

            return Result(LicenseValidationStatus.BlockedClockRollback, payload);
        }

        var signatureStatus = CheckSignature(signedBytes, envelope.SignatureBase64Url);
        if (signatureStatus is not null)
            return Result(signatureStatus.Value, payload);

        if (!string.Equals(payload.MachineHash, machine.MachineHash, StringComparison.OrdinalIgnoreCase))
            return Result(LicenseValidationStatus.HardwareMismatch, payload);

        // Activation and launch count belong to one code; a different code starts them afresh.
        var codeHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code))).ToLowerInvariant();
        var sameCode = string.Equals(settings.LicenseCodeHash, codeHash, StringComparison.OrdinalIgnoreCase);
        var activation = (sameCode ? ParseUtc(settings.LicenseActivationUtc) : null) ?? utcNow;
        var launches = sameCode ? settings.LicenseLaunchCount : 0;

        var expiry = payload.ExpiresAtUtc?.ToUniversalTime();
        if (payload.DurationDays is int days && (expiry is null || activation.AddDays(days) < expiry))
            expiry = activation.AddDays(days);

        var status = LicenseValidationStatus.Valid;
        if (expiry <= utcNow)
            status = LicenseValidationStatus.Expired;
        else if (launches + (launchPending ? 1 : 0) > payload.MaxLaunches)
            status = LicenseValidationStatus.LaunchLimitReached;
        else if (consumeLaunch)
            launches++;

        if (persistUsageState)
        {
            settings.LicenseCodeHash = codeHash;
            settings.LicenseActivationUtc = FormatUtc(activation);
            settings.LicenseLaunchCount = launches;
            settings.LicenseBoundMachineHash = machine.MachineHash;
            if (lastRun is null || lastRun < utcNow)
                settings.LicenseLastRunUtc = FormatUtc(utcNow);
            Save(settings);
        }

        return new LicenseValidationResult(status, payload, activation, expiry, launches,
            payload.MaxLaunches is int max ? Math.Max(0, max - launches) : null, machine);
    }

    public static LicenseRequestInfo CreateRequestInfo()
    {
        var machine = MachineFingerprintCollector.Collect();
        return new LicenseRequestInfo(1, machine.RequestedAtUtc, machine.MachineHash, machine.StableFields,
            machine.ExtendedFields);
    }

    /// <summary>The request as indented JSON, to be copied and sent to whoever issues the code.</summary>
    public static string FormatRequestText(LicenseRequestInfo info)
        => JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>The licensee's name while the licence is valid, otherwise null.</summary>
    public static string? GetLicensedUserName(AppSettings settings)
    {
        var result = StartupResult ?? Evaluate(settings, launchAlreadyRecorded: false);
        return result.IsValid ? result.Payload?.LicensedTo : null;
    }

    /// <summary>The payload of a code that decodes, whether or not its signature holds.</summary>
    public static LicensePayload? TryPeekPayload(string? licenseCode)
        => !string.IsNullOrWhiteSpace(licenseCode) && TryDecode(licenseCode.Trim(), out var envelope, out _)
            ? envelope.Payload
            : null;

    public static string? TryPeekLicenseId(string? licenseCode) => TryPeekPayload(licenseCode)?.LicenseId;

    private static bool TryDecode(string code, out LicenseEnvelope envelope, out byte[] signedBytes)
    {
        envelope = null!;
        signedBytes = [];
        try
        {
            using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(code));
            var decoded = doc.RootElement.Deserialize<LicenseEnvelope>();
            if (decoded?.Payload is null || string.IsNullOrWhiteSpace(decoded.SignatureBase64Url))
                return false;

            envelope = decoded;
            signedBytes = Encoding.UTF8.GetBytes(doc.RootElement.GetProperty(nameof(LicenseEnvelope.Payload)).GetRawText());
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>null when the signature holds, otherwise the status that says why not.</summary>
    private static LicenseValidationStatus? CheckSignature(byte[] signedBytes, string signatureBase64Url)
    {
        if (string.IsNullOrWhiteSpace(PublicKeyBase64))
            return LicenseValidationStatus.PublicKeyNotConfigured;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            return ecdsa.VerifyData(signedBytes, Base64Url.DecodeFromChars(signatureBase64Url), HashAlgorithmName.SHA256)
                ? null
                : LicenseValidationStatus.InvalidSignature;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return LicenseValidationStatus.InvalidSignature;
        }
    }

    private static void Save(AppSettings settings)
    {
        // SettingsStore writes only its own settings object.
        if (ReferenceEquals(settings, SettingsStore.Current))
            SettingsStore.Save();
    }

    private static DateTime? ParseUtc(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;

    private static string FormatUtc(DateTime utc) => utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
