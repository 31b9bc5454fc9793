/*
 * Immutable records carry airbag data: equipment blocks with their checksum, coding and workshop
 * values beside the raw words and offsets they came from, coding presets with a display label,
 * crash-data status, and ident metadata visible only inside the assembly.
 */
using System;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Holds an equipment block: its offset, three data bytes and checksum.
/// </summary>
public sealed record AirbagEquipmentBlock(int Offset, byte Byte0, byte Byte1, byte Byte2, byte Checksum)
{
    public string HexTriplet => AirbagDumpHelper.FormatTriplet(Byte0, Byte1, Byte2);
    public string HexSequence => AirbagDumpHelper.FormatSequence(Byte0, Byte1, Byte2);
}

public sealed record AirbagCodingInfo(
    int CodingOffset,
    ushort RawCodingWord,
    int CodingValue,
    int WorkshopOffset,
    ushort RawWorkshopWord,
    int WorkshopCode);

public sealed record AirbagCodingPreset(
    string PartNumber,
    string Index,
    int CodingValue,
    string Description,
    bool IsSoftSuggestion = false,
    string? SourceHint = null)
{
    /// <summary>
    /// The coding value is zero-padded to five digits, and the index is bracketed only when it
    /// isn't blank. For example, 42 with index "A" gives "00042 [A] - desc", while a blank index
    /// gives "00042 - desc". A soft suggestion appends " [soft]".
    /// </summary>
    public string DisplayText =>
        (string.IsNullOrWhiteSpace(Index)
            ? $"{CodingValue:D5} - {Description}"
            : $"{CodingValue:D5} [{Index}] - {Description}")
        + (IsSoftSuggestion ? " [soft]" : "");

    /// <summary>
    /// Any string conversion of a preset shows the same label as DisplayText.
    /// </summary>
    public override string ToString() => DisplayText;
}

public sealed record AirbagCrashStatusInfo(
    AirbagCrashDataStatus Status,
    string? DtcCode = null,
    string? MatchedLine = null);

internal sealed record AirbagIdentMetadata(
    string PartNumber,
    string Index,
    string? SystemDesignation,
    string? CrashSensorVersion,
    string? SoftwareVersion);
