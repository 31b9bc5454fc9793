/*
 * Turns airbag run results, identification data, dump words and user input into display text and
 * result records for the airbag-controller screens. Every text passes through the caller's l
 * delegate as a key plus an English fallback, and placeholders are filled in afterwards, so any
 * replacement text must keep the same {n} slots. Knowledge about controllers, such as coding
 * presets, valid ranges and fault-code parsing, comes from AirbagDumpHelper. The class keeps no
 * state, and the output of one method does not feed another.
 */
using System.Globalization;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Turns raw airbag service status into text shared by all airbag-controller UIs.
/// </summary>
public static class AirbagPresenter
{
    /// <summary>
    /// Checks run in a fixed order: missing part number, no known presets, then no coding value, no
    /// match, and finally a match. Every result after the preset check ends with the same index
    /// note.
    /// </summary>
    public static string DescribeKnownCoding(AirbagIdentInfo? ident, int? codingValue, Func<string, string, string> l)
    {
        if (string.IsNullOrWhiteSpace(ident?.PartNumber))
            return l("airbag.coding.known.part_missing",
                "Part number is not known yet. Read the controller or load a dump created by this app.");

        IReadOnlyList<AirbagCodingPreset> presets = AirbagDumpHelper.GetKnownCodingPresets(ident);
        if (presets.Count == 0)
            return l("airbag.coding.known.none",
                "The imported manual does not contain known coding values for this controller.");

        // ident cannot be null here, because a null ident already returned through the part-number
        // check. The note stays empty when the exact index has its own codings or when no index is
        // known.
        string indexNote = !AirbagDumpHelper.HasKnownCodingsForExactIndex(ident) &&
            !string.IsNullOrWhiteSpace(ident.Index)
            ? " " + string.Format(l("airbag.coding.known.index_missing",
                "Index {0} is not present in the imported table, so the list below is shown for the same part number only."),
                ident.Index)
            : string.Empty;

        // Example: with 12 presets, no coding value, and an index missing from the table, the
        // result is "12 known coding options were loaded from the manual." followed by the index
        // sentence.
        if (codingValue == null)
            return string.Format(l("airbag.coding.known.loaded",
                "{0} known coding options were loaded from the manual."), presets.Count) + indexNote;

        AirbagCodingPreset? match = AirbagDumpHelper.MatchCodingPreset(ident, codingValue.Value);
        if (match == null)
        {
            return string.Format(l("airbag.coding.known.current_missing",
                "Current coding {0} is not present in the imported table for this controller."), codingValue.Value) + indexNote;
        }

        // A "soft suggestion" comes from a related controller, so it gets its own wording.
        string key = match.IsSoftSuggestion ? "airbag.coding.known.current_soft" : "airbag.coding.known.current";
        string fallback = match.IsSoftSuggestion ? "Current coding matches a soft suggestion: {0}" : "Current coding matches: {0}";
        // Suffixes are added in a fixed order: the source note of a soft match first, then the
        // index note.
        return string.Format(l(key, fallback), match.Description) + SourceNote(match, l) + indexNote;
    }

    public static string DescribeFaultHints(bool checkedController, IReadOnlyList<string> codes, Func<string, string, string> l)
    {
        // The message for an unchecked controller comes before the empty-list message, so an empty
        // list only means "no hints" after a real check.
        if (!checkedController)
            return l("airbag.value.fault_hints_unknown", "Unknown until controller fault codes are checked.");
        if (codes.Count == 0)
            return l("airbag.value.fault_hints_none", "No coding or equipment hints were detected in the current fault codes.");

        // Codes are joined one per line. Only 01044 and 01224 get explanations; any other code is
        // shown as the bare code.
        return string.Join(Environment.NewLine, codes.Select(code => code switch
        {
            "01044" => l("airbag.value.fault_hint_01044", "01044: Incorrect coding. Check part number, index, and coding."),
            "01224" => l("airbag.value.fault_hint_01224", "01224: Equipment mismatch. The controller does not match the vehicle equipment."),
            _ => code,
        }));
    }

    /// Describe one coding preset the way the known-coding list shows it - i.e. with its
    /// soft-suggestion source note when there is one.
    public static string DescribePreset(AirbagCodingPreset preset, Func<string, string, string> l)
        => preset.Description + SourceNote(preset, l);

    /// Extra suffix naming the related controller a soft suggestion comes from.
    /// Every other preset gets no note at all.
    private static string SourceNote(AirbagCodingPreset preset, Func<string, string, string> l)
    {
        // Only a soft suggestion that has a non-blank source hint gets a suffix.
        if (!preset.IsSoftSuggestion || string.IsNullOrWhiteSpace(preset.SourceHint)) return string.Empty;
        return " " + string.Format(l("airbag.coding.known.source_soft",
            "Source: related controller {0}."), preset.SourceHint);
    }

    public static AirbagCrashCheck InterpretCrashCheck(AirbagRunResult result, Func<string, string, string> l)
    {
        // Timeout is tested before the exit code. AirbagRunner reports cancellation as exit code
        // -1 with TimedOut set, so without this order a cancel would be shown as a plain failure.
        if (result.TimedOut)
        {
            return new AirbagCrashCheck(
                AirbagCrashDataStatus.Unknown,
                l("airbag.value.crash_timeout", "Timed out while checking controller fault codes."),
                Array.Empty<string>(),
                "ReadFaultCodes timed out.");
        }

        if (result.ExitCode != 0)
        {
            // The log reason uses trimmed StdErr when it has text, otherwise trimmed StdOut.
            string reason = !string.IsNullOrWhiteSpace(result.StdErr) ? result.StdErr.Trim() : result.StdOut.Trim();
            return new AirbagCrashCheck(
                AirbagCrashDataStatus.Unknown,
                l("airbag.value.crash_check_failed", "Could not check controller fault codes."),
                Array.Empty<string>(),
                "ReadFaultCodes failed: " + reason);
        }

        // Both scans get stdout and stderr, so codes printed to either stream are found.
        AirbagCrashStatusInfo status = AirbagDumpHelper.DetectCrashDataStatus(result.StdOut, result.StdErr);
        IReadOnlyList<string> hintCodes = AirbagDumpHelper.DetectManualHintCodes(result.StdOut, result.StdErr);
        // A blank code becomes null, and the log line prints "-" in its place.
        string? detectedCode = string.IsNullOrWhiteSpace(status.DtcCode) ? null : status.DtcCode;
        return new AirbagCrashCheck(
            status.Status,
            detectedCode,
            hintCodes,
            $"Crash data status: {status.Status}; code={detectedCode ?? "-"}");
    }

    /// <summary>
    /// For exceptions the caller catches itself. The UI text is the same as for a non-zero exit,
    /// and only the log prefix tells the two apart.
    /// </summary>
    public static AirbagCrashCheck CrashCheckFailed(string reason, Func<string, string, string> l)
    {
        return new AirbagCrashCheck(
            AirbagCrashDataStatus.Unknown,
            l("airbag.value.crash_check_failed", "Could not check controller fault codes."),
            Array.Empty<string>(),
            "ReadFaultCodes exception: " + reason);
    }

    /// <summary>
    /// Describe a failed command run (or null when it succeeded), picking which of the
    /// caller's wording keys applies. The keys stay with the caller because they must
    /// match that caller's own localization text.
    /// </summary>
    public static string? DescribeFailure(AirbagRunResult result,
        string timeoutKey, string timeoutFallback, string errorKey, string errorFallback,
        Func<string, string, string> l)
    {
        // A timeout wins over any exit code. Exit code 0 without a timeout returns null, which
        // means success.
        if (result.TimedOut) return l(timeoutKey, timeoutFallback);
        if (result.ExitCode == 0) return null;

        string reason = !string.IsNullOrWhiteSpace(result.StdErr) ? result.StdErr.Trim() : result.StdOut.Trim();
        // The error text gets {0} = exit code and {1} = the trimmed reason, using stderr first and
        // stdout otherwise.
        return string.Format(l(errorKey, errorFallback), result.ExitCode, reason);
    }

    /// <summary>
    /// Describe one 2-byte dump word: the raw value, its little-endian byte pair,
    /// and where it sits in the dump. The wording key is supplied by the caller.
    /// </summary>
    public static string DescribeWordPreview(int rawWord, int offset, string formatKey, Func<string, string, string> l)
    {
        string format = l(formatKey, "Raw 0x{0:X4} -> bytes {1:X2} {2:X2} @ 0x{3:X3}");
        // The low byte is printed first. Example: rawWord 0x1234 at offset 0x2A gives "Raw 0x1234
        // -> bytes 34 12 @ 0x02A".
        return string.Format(format, rawWord, rawWord & 0xFF, rawWord >> 8, offset);
    }

    /// <summary>
    /// Validate the Coding and Workshop inputs together and build the CodingInfo to write.
    /// Returns false with a ready-made error message.
    /// </summary>
    public static bool TryReadCodingInput(byte[]? dumpBytes, string? codingText, string? workshopText,
        Func<string, string, string> l, out AirbagCodingInfo? info, out string? error)
    {
        // Both outputs are cleared first, so every false return leaves info null and error set.
        info = null;
        error = null;

        // The dump check runs before input parsing, so without a dump the user sees this message
        // whatever was typed.
        if (dumpBytes == null)
        {
            error = l("airbag.coding.no_dump", "Load or read a dump first.");
            return false;
        }
        // The limits in the messages are the ones IsValidCodingValue and IsValidWorkshopCode check.
        if (!TryParseNumber(codingText, out int coding) || !AirbagDumpHelper.IsValidCodingValue(coding))
        {
            // A value that does not parse and a value out of range get the same range message.
            error = string.Format(l("airbag.coding.invalid", "Enter Coding in range 0..{0}."), AirbagDumpHelper.MaxCodingValue);
            return false;
        }
        if (!TryParseNumber(workshopText, out int workshop) || !AirbagDumpHelper.IsValidWorkshopCode(workshop))
        {
            error = string.Format(l("airbag.workshop.invalid", "Enter Workshop code in range 0..{0}."), AirbagDumpHelper.MaxWorkshopCode);
            return false;
        }

        // The dump length is passed along with the two numbers, so the built info depends on the
        // loaded dump's size.
        info = AirbagDumpHelper.CreateCodingInfo(coding, workshop, dumpBytes.Length);
        return true;
    }

    /// <summary>
    /// Null becomes an empty string and fails to parse. Surrounding whitespace is trimmed, and the
    /// invariant culture is used. NumberStyles.Integer accepts a sign, so "-5" parses and is left
    /// to the range checks.
    /// </summary>
    private static bool TryParseNumber(string? text, out int value)
        => int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    public static AirbagEquipmentEditor BuildEquipmentEditor(AirbagIdentInfo? ident, AirbagEquipmentBlock? equipmentBlock, byte[]? dumpBytes, Func<string, string, string> l)
    {
        // A raw equipment block takes priority over coding presets, even for a controller that
        // also has known codings.
        if (equipmentBlock != null)
        {
            // When the three bytes match no preset, the selection is null and the description
            // falls back to the custom-sequence text.
            AirbagEquipmentPreset? selectedPreset = AirbagDumpHelper.MatchPreset(equipmentBlock.Byte0, equipmentBlock.Byte1, equipmentBlock.Byte2);
            return new AirbagEquipmentEditor(
                AirbagEquipmentMode.RawBlock,
                Array.Empty<AirbagCodingPreset>(),
                null,
                AirbagDumpHelper.Presets.ToList(),
                selectedPreset,
                equipmentBlock.Byte0,
                equipmentBlock.Byte1,
                equipmentBlock.Byte2,
                selectedPreset?.Description ?? l("airbag.equipment.custom", "Custom equipment sequence."));
        }

        IReadOnlyList<AirbagCodingPreset> presets = AirbagDumpHelper.GetKnownCodingPresets(ident);
        if (presets.Count > 0)
        {
            // Without a dump, no coding is read, so the preset list is shown with nothing
            // selected.
            AirbagCodingInfo? coding = dumpBytes != null ? AirbagDumpHelper.ReadCodingInfo(dumpBytes) : null;
            AirbagCodingPreset? selectedPreset = coding != null ? AirbagDumpHelper.MatchCodingPreset(ident, coding.CodingValue) : null;
            return new AirbagEquipmentEditor(
                AirbagEquipmentMode.CodingPresets,
                presets,
                selectedPreset,
                Array.Empty<AirbagEquipmentPreset>(),
                null,
                null,
                null,
                null,
                l("airbag.equipment.coding_mode", "This controller uses coding-based equipment presets instead of a raw equipment block."));
        }

        // Even when no block is found, the equipment preset list is still supplied; only the
        // selection and the bytes are empty.
        return new AirbagEquipmentEditor(
            AirbagEquipmentMode.NotFound,
            Array.Empty<AirbagCodingPreset>(),
            null,
            AirbagDumpHelper.Presets.ToList(),
            null,
            null,
            null,
            null,
            l("airbag.equipment.not_found", "Equipment block not found in the current dump."));
    }
}
