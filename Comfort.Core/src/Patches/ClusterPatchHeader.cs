using System.Collections.Generic;

namespace Comfort.Core.Patches;

/// <summary>
/// Заголовок патч-пакета прибора (6 байт).
///
///   [0] контрольная сумма, [1] младшие 7 бит = длина блока данных, бит7 = ставить всегда,
///   [2..3] длина кода (младший байт первым), [4..5] байты сверки с версией ROM.
/// За ним идёт CodeLength байт кода, затем блок данных длиной DataLength: записи замен по 4 байта
/// и завершающее слово.
/// </summary>
public sealed record ClusterPatchHeader(
    byte Checksum,
    int DataLength,
    bool AlwaysInstall,
    int CodeLength,
    byte RomMatch1,
    byte RomMatch2)
{
    /// <summary>
    /// Entry layout in the data block: three address bytes, high byte first, then the new value, so
    /// the value sits at index 3.
    /// </summary>
    public const int PatchEntryLength = 4;   // адрес (три байта) + новое значение

    /// <summary>
    /// DataLength is 4n + 2, so with DataLength 14 there are (14 - 2) / 4 = 3 replacements.
    /// </summary>
    public const int TrailerLength = 2;    // слово после последней записи

    /// <summary>Полная длина патч-пакета: заголовок 6 байт + код + замены.</summary>
    public int TotalLength => ClusterPatchHeaderReader.HeaderLength + CodeLength + DataLength;

    /// <summary>Число адресов, заменяемых патчем: (DataLength - 2) / 4.</summary>
    public int PatchCount => (DataLength - TrailerLength) / PatchEntryLength;
}

/// <summary>
/// Результат проверки: разобранный заголовок и список замечаний. IsValid = замечаний нет и заголовок
/// есть.
/// </summary>
public sealed record ClusterPatchValidation(
    ClusterPatchHeader? Header,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// A validation with no header is never valid, even if its problem list is empty.
    /// </summary>
    public bool IsValid => Header is not null && Problems.Count == 0;
}
