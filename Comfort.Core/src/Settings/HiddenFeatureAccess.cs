/*
 * Decides whether the hidden modes are open. A stored unlock-key hash equal to the built-in
 * constant opens them directly; otherwise the license decides, using the cached startup result
 * when there is one and a fresh evaluation when there is not. ComputeKeyHash produces the stored
 * form the comparison expects.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Comfort.Core.Diagnostics;
using Comfort.Core.Licensing;

namespace Comfort.Core.Settings;

/// <summary>Скрытые режимы (AIRBAG, патчи щитка, очистка данных) — доступны при действующей лицензии или ключе разблокировки.</summary>
public static class HiddenFeatureAccess
{
    private const string UnlockTokenHash = "f9689b5dc7c84e9d407329c726186d3552c305acc94f168579bbd2ce8c3ba5a6";

    public static string? ComputeKeyHash(string rawKey)
    {
        // Blank keys give null, so nothing is stored; other keys are trimmed first, so surrounding
        // spaces do not change the hash.
        if (string.IsNullOrWhiteSpace(rawKey))
            return null;

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rawKey.Trim()));
        // Gives the lowercase hex of the 32-byte digest, which is 64 characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Case is ignored, so an uppercase hex value in settings still matches; a null hash never
    /// matches.
    /// </summary>
    private static bool IsUnlockedByHash(string? storedHash)
        => string.Equals(storedHash, UnlockTokenHash, StringComparison.OrdinalIgnoreCase);

    /// <summary>Доступ открыт ключом разблокировки или действующей лицензией.</summary>
    public static bool IsUnlocked(AppSettings settings)
    {
        if (IsUnlockedByHash(settings.HiddenFeatureUnlockKeyHash))
        {
            AppTraceLogger.Trace("ACCESS", "Unlocked by hidden feature hash.");
            return true;
        }

        // An existing startup result is reused rather than evaluating the license again on every
        // call.
        var start = LicenseManager.StartupResult;
        if (start is not null)
        {
            AppTraceLogger.Trace(
                "ACCESS",
                "Using StartupResult. Status={0}; IsValid={1}; LicensedTo={2}",
                start.Status,
                start.IsValid,
                start.Payload?.LicensedTo ?? "-");
            return start.IsValid;
        }

        // This fallback runs only when there is no startup result, and only status Valid unlocks.
        var result = LicenseManager.Evaluate(settings, launchAlreadyRecorded: false);
        AppTraceLogger.Trace(
            "ACCESS",
            "Fresh unlock evaluation. Status={0}; LicensedTo={1}; LaunchesUsed={2}; Remaining={3}",
            result.Status,
            result.Payload?.LicensedTo ?? "-",
            result.LaunchesUsed,
            result.LaunchesRemaining?.ToString() ?? "unlimited");
        return result.Status == LicenseValidationStatus.Valid;
    }

    public static bool IsClearCrashDataUnlocked(AppSettings settings) => IsUnlocked(settings);

    public static bool IsAirbagDumpUnlocked(AppSettings settings) => IsUnlocked(settings);

    public static bool ShouldShowStartupModePicker(AppSettings settings) => true;

    public static bool IsAirbagModeUnlocked(AppSettings settings) => IsUnlocked(settings);

    public static bool IsClusterPatchesUnlocked(AppSettings settings) => IsUnlocked(settings);
}
