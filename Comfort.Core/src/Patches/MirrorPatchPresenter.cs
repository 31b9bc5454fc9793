namespace Comfort.Core.Patches;

/// <summary>
/// Maps apply steps, apply results and scan results to display text. Every text goes through l(key,
/// fallback), so each key here has its fallback in the second argument.
/// </summary>
public static class MirrorPatchPresenter
{
    // Text for the patch enable/disable step state.
    public static string StepText(MirrorApplyStep step, Func<string, string, string> l) => step switch
    {
        MirrorApplyStep.Disabling => l("patches.mirror.status.disabling",
            "Disabling the patch before writing..."),
        MirrorApplyStep.Writing => l("patches.status.writingPatch", "Writing patch…"),
        MirrorApplyStep.Verifying => l("patches.status.verifying", "Verifying written data…"),
        _ => l("patches.mirror.status.enabling", "Enabling the patch...")
    };


    // Text for a failed apply result, or null when it was fine.
    public static string? FailureText(MirrorApplyState state, Func<string, string, string> l) => state switch
    {
        MirrorApplyState.VerifyFailed => l("patches.status.verifyFailed", "Verification failed."),
        MirrorApplyState.EnableFailed => l("patches.mirror.status.enableFailed",
            "Could not enable the patch - the header was left disabled."),
        _ => null
    };



    public readonly record struct MirrorSafeTexts(string State, string Hint);

    /// <summary>
    /// A null safeEnabled gets its own "unknown" label but shares the "SAFE mode is off" hint with
    /// false. Only a confirmed true yields the positive hint.
    /// </summary>
    public static MirrorSafeTexts DescribeSafeState(bool? safeEnabled, Func<string, string, string> l)
    {
        var state = safeEnabled switch
        {
            true => l("comfort.mirrors.patch.safe_on", "enabled"),
            false => l("comfort.mirrors.patch.safe_off", "disabled"),
            _ => l("comfort.mirrors.patch.safe_unknown", "unknown")
        };
        var hint = safeEnabled == true
            ? l("comfort.mirrors.patch.safe_hint", "The patch requires SAFE mode to be enabled.")
            : l("comfort.mirrors.patch.safe_required",
                "SAFE mode is off, so the patch cannot be applied.");
        return new MirrorSafeTexts(state, hint);
    }

    public static string BuildWriteFileName(int address, int length)
    {
        // Local time with milliseconds, so two writes within the same second still get distinct
        // names.
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff",
            System.Globalization.CultureInfo.InvariantCulture);
        // For example, address 0x2010 and length 50 give "patch_write_2010_32_<ts>.bin". The
        // address is padded to four hex digits; the length is not padded.
        return $"patch_write_{address:X4}_{length:X}_{ts}.bin";
    }


    /// <summary>
    /// Address is printed in decimal and each byte as two hex digits. For example, {0x01, 0xAB} at
    /// 8208 gives "LoadEeprom 8208 (2 bytes: 01 AB)".
    /// </summary>
    public static string DescribeWrite(int address, byte[] data) =>
        $"LoadEeprom {address} ({data.Length} bytes: " +
        $"{string.Join(" ", data.Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)))})";

    /// <summary>
    /// Builds the message shown when no usable mirror patch slot was found:
    /// the scan result alone when the patch was not found, or the resolved door
    /// board version plus the one we accept on a version mismatch.
    /// </summary>
    public static string UnusableReason(MirrorScanResult scan, string supportedDoorBoardVersion)
    {
        // On a found block the only remaining reason to be unusable is the version, so a null
        // version reads as "unknown".
        if (scan.State != MirrorScanState.Found)
        {
            return $"Mirror security-fold patch: door scan result = {scan.State}.";
        }

        return $"Mirror security-fold patch: door board version is '{scan.DoorBoardVersion ?? "unknown"}', " +
               $"patch targets {supportedDoorBoardVersion}.";
    }

    /// <summary>
    /// Builds the headline shown next to the door checkbox. The scan result and
    /// the compatibility verdict become one summary, naming the module's ident
    /// when it is known.
    /// </summary>
    public static MirrorPatchSummary Describe(
        MirrorScanResult scan,
        string supportedDoorBoardVersion,
        Func<string, string, string> l,
        bool ignoreCompatibility = false)
    {
        var found = scan.State == MirrorScanState.Found;
        // Ordinal, exact match only. A null DoorBoardVersion never matches a non-null supported
        // version unless ignoreCompatibility is set.
        var compatible = ignoreCompatibility ||
                         string.Equals(scan.DoorBoardVersion,
                             supportedDoorBoardVersion, StringComparison.Ordinal);
        // "Enabled" here means no pending writes. A found block with any differing code or header
        // byte reads as disabled.
        var patchState = !found
            ? l("patches.mirror.detected.none", "not detected")
            : scan.NeedsWrites
                ? l("patches.mirror.detected.disabled", "(patch disabled)")
                : l("patches.mirror.detected.enabled", "(patch enabled)");
        var door = scan.DoorIdent
                   ?? l("comfort.mirrors.patch.door_unknown", "not detected");
        return new MirrorPatchSummary(door, patchState, found, compatible);
    }
}
