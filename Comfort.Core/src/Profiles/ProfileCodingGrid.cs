/*
 * Converts a car profile's coding bytes into a three-row grid of ints for editing, and writes an
 * edited grid back. ResolveCapacity picks the column count. BuildSets fills each row from the
 * three-slot map and falls back to the single-slot map. SaveSets rebuilds both maps from the grid.
 * Missing (-1) marks an absent value throughout, and TryParseCell and FormatCell convert cells
 * between hex text and ints.
 */
using System.Globalization;
using System.Linq;
using Comfort.Core.Kw1281;

namespace Comfort.Core.Profiles;

/// <summary>
/// Грид «один байт — три значения из трёх слотов кодировки».
/// Профиль хранит все три слота в <see cref="CarProfile.CodingBytesAllSets"/>
/// (параллельно старому <see cref="CarProfile.CodingBytes"/> — это поле = slot0).
/// </summary>
public static class ProfileCodingGrid
{
    public const int SetCount = 3;
    public const int Missing = -1;   // не определено в этом слоте на этом индексе

    /// <summary>Сколько ячеек нужно дать под диалог.</summary>
    public static int ResolveCapacity(CarProfile profile)
    {
        // A family with a positive stated capacity wins; otherwise the size is derived from the
        // keys already stored.
        var statedCapacity = CcmCodingDumpHelper.GetCodingByteCapacity(profile.Family?.Trim().ToUpperInvariant() ?? "");
        if (statedCapacity > 0) return statedCapacity;

        var maxKey = -1;
        if (profile.CodingBytesAllSets.Count > 0) maxKey = profile.CodingBytesAllSets.Keys.Max();
        else if (profile.CodingBytes.Count > 0) maxKey = profile.CodingBytes.Keys.Max();

        // Keys 0..11 give 12 cells, and a profile with no coding bytes gets 8.
        return maxKey < 0 ? 8 : maxKey + 1;
    }

    public static bool HasAnything(CarProfile profile)
        => profile is not null && (profile.CodingBytesAllSets.Count > 0 || profile.CodingBytes.Count > 0);

    /// <summary>Собрать три слота из профиля (3×N). Пустые позиции — Missing.</summary>
    public static int[][] BuildSets(CarProfile profile, int capacity)
    {
        var hasMultiSlot = profile.CodingBytesAllSets.Count > 0;
        var sets = new[]
        {
            new int[capacity], new int[capacity], new int[capacity],
        };

        for (var s = 0; s < SetCount; s++)
        {
            for (var i = 0; i < capacity; i++)
            {
                // A slot holding -1, or an array shorter than the slot, falls through to the
                // single-slot fallback below.
                if (hasMultiSlot && profile.CodingBytesAllSets.TryGetValue(i, out var three)
                    && s < three.Length && three[s] >= 0)
                {
                    sets[s][i] = three[s];
                    continue;
                }

                // Once the three-slot map exists, only row 0 borrows from CodingBytes. For
                // example, index 5 stored only in CodingBytes shows in row 0 and is Missing in
                // rows 1 and 2.
                if ((!hasMultiSlot || s == 0) && profile.CodingBytes.TryGetValue(i, out var single))
                    sets[s][i] = single;
                else
                    sets[s][i] = Missing;
            }
        }

        return sets;
    }

    /// <summary>Сохранить три слота в профиль: полный мап переписывается заново,
    /// параллельный CodingBytes = только слот 0.</summary>
    public static void SaveSets(CarProfile profile, int[][] sets, int capacity)
    {
        profile.CodingBytesAllSets.Clear();
        profile.CodingBytes.Clear();

        for (var i = 0; i < capacity; i++)
        {
            var three = new int[SetCount];

            var hasAnything = false;
            for (var k = 0; k < SetCount; k++)
            {
                three[k] = k < sets.Length && i < sets[k].Length ? sets[k][i] : Missing;
                if (three[k] >= 0) hasAnything = true;
            }

            // An index that is Missing in all three rows is left out of both maps.
            if (!hasAnything) continue;

            profile.CodingBytesAllSets[i] = three;
            if (three[0] >= 0) profile.CodingBytes[i] = (byte)three[0];
        }
    }

    public static bool TryParseCell(string? text, out int value)
    {
        value = Missing;
        var trimmed = (text ?? "").Trim();
        // An empty cell still counts as valid input, so clearing a cell is allowed.
        if (trimmed.Length == 0) return true; // пустая ячейка = Missing

        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[2..];
        // "0x1a" parses to 26, while "1FF" overflows a byte and fails, leaving value Missing.
        if (byte.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            value = b;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 26 becomes "1A", and Missing becomes an empty cell.
    /// </summary>
    public static string FormatCell(int value)
        => value >= 0 ? value.ToString("X2") : "";
}
