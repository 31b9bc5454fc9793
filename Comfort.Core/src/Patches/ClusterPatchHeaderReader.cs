using System;
using System.Collections.Generic;
using System.Linq;

namespace Comfort.Core.Patches;

/// <summary>
/// Разбор и проверка заголовка патч-пакета, сверка с версией ROM и список замен.
/// </summary>
public static class ClusterPatchHeaderReader
{
    public const int HeaderLength = 6;      // полный заголовок

    public const int OffsetVwk501 = 0x4F4;

    public const int OffsetVwk503 = 0x4F6;

    /// <summary>
    /// Разбор 6 байт заголовка либо null, если патч короче. Контрольная сумма и ROM не сверяются:
    /// для этого есть Validate.
    /// </summary>
    public static ClusterPatchHeader? Parse(ReadOnlySpan<byte> patch)
    {
        if (patch.Length < HeaderLength)
        {
            // Returning null, not throwing, lets Validate report too_short as a normal problem.
            return null;
        }
        // Byte [1] holds two fields: 0x85 gives DataLength 5 and AlwaysInstall true. Code length
        // is little-endian: bytes 0x10 0x01 give 0x110 = 272.
        return new ClusterPatchHeader(
            patch[0],
            patch[1] & 0x7F,
            (patch[1] & 0x80) != 0,
            patch[2] | (patch[3] << 8),
            patch[4],
            patch[5]);
    }

    /// <summary>
    /// Проверка патча: не пустой ли слот, ненулевое и чётное тело, длина блока данных, вписывается
    /// ли пакет целиком в файл, верна ли контрольная сумма и - если romVersion передан (не короче
    /// 10 байт) - подходит ли пакет по байтам ROM. Все замечания собираются в один список.
    /// </summary>
    public static ClusterPatchValidation Validate(byte[] patch, byte[]? romVersion = null)
    {
        List<string> problems = new List<string>();
        if (patch is null || patch.Length < HeaderLength)
        {
            return new ClusterPatchValidation(null, new[] { "cluster.patch.invalid.too_short" });
        }
        // Parse cannot return null here because the length was checked just above.
        ClusterPatchHeader header = ClusterPatchHeaderReader.Parse(patch)!;
        if (patch[0] == patch[1])
        {
            // This check compares raw bytes, so a patch whose checksum equals byte [1] with bit 7
            // set is still flagged.
            problems.Add("cluster.patch.invalid.empty_slot");   // байты равны - пустой слот EEPROM, не патч
        }
        int body = header.CodeLength + header.DataLength;
        if (body == 0)
        {
            problems.Add("cluster.patch.invalid.empty_body");
        }
        else if (body % 2 != 0)
        {
            problems.Add("cluster.patch.invalid.odd_body");
        }
        // Anything at or below 3 cannot hold one 4-byte entry plus the trailer; the smallest valid
        // length is 6.
        if (header.DataLength <= 3)
        {
            problems.Add("cluster.patch.invalid.short_data");
        }
        else if (header.DataLength % ClusterPatchHeader.PatchEntryLength != ClusterPatchHeader.TrailerLength)
        {
            problems.Add("cluster.patch.invalid.data_alignment");
        }
        // The checksum is only compared when the whole package is present, so a truncated file
        // reports one problem, not two.
        if (patch.Length < header.TotalLength)
        {
            problems.Add("cluster.patch.invalid.truncated");
        }
        else if (ChecksumOf(patch, header) != header.Checksum)
        {
            problems.Add("cluster.patch.invalid.checksum");
        }
        // The ROM check is skipped silently when romVersion is null or shorter than 10 bytes.
        if (romVersion is not null && romVersion.Length >= 10 && !MatchesRom(header, romVersion))
        {
            problems.Add("cluster.patch.invalid.rom_mismatch");
        }
        return new ClusterPatchValidation(header, problems);
    }

    /// <summary>
    /// Контрольная сумма пакета: младший байт суммы байта [1] без старшего бита и всех байтов
    /// со [2] до конца пакета (но не дальше конца файла). Если она совпала бы с байтом [1] без
    /// старшего бита, берётся её побитовое дополнение.
    /// </summary>
    public static byte ChecksumOf(byte[] patch, ClusterPatchHeader header)
    {
        // Clamping to the file length keeps the sum in bounds even when the package is truncated.
        int end = Math.Min(patch.Length, header.TotalLength);
        int sum = 0;
        sum += patch[1] & 0x7F;
        for (int i = 2; i < end; i++)
        {
            sum += patch[i];
        }
        byte low = (byte)(sum & 0xFF);
        // The result never equals byte [1] without bit 7: with byte [1] = 0x05 and a low sum byte
        // of 0x05, the checksum becomes 0xFA.
        return low == (patch[1] & 0x7F) ? (byte)~low : low;
    }

    /// <summary>
    /// Совместимость с версией ROM по байтам заголовка. RomMatch1 сравнивается с ROM[8]. Если у
    /// RomMatch2 сброшен старший бит, он сравнивается с ROM[9], иначе - с суммой всех байтов
    /// кроме ROM[8] с установленным старшим битом.
    /// </summary>
    public static bool MatchesRom(ClusterPatchHeader header, byte[] romVersion)
    {
        // Returns false rather than throwing on a short ROM, since the index 9 read below needs 10
        // bytes.
        if (romVersion.Length < 10 || header.RomMatch1 != romVersion[8])
        {
            return false;
        }
        if ((header.RomMatch2 & 0x80) == 0)
        {
            return header.RomMatch2 == romVersion[9];
        }
        // Every byte except index 8 is summed, including index 9 and anything past index 9.
        int sum = 0;
        for (int i = 0; i < romVersion.Length; i++)
        {
            if (i != 8)
            {
                sum += romVersion[i];
            }
        }
        // Only the low 7 bits of the sum are compared: a sum of 0x1234 gives 0x34 | 0x80 = 0xB4.
        return header.RomMatch2 == (sum & 0xFF | 0x80);
    }

    /// <summary>
    /// Проверка с привязкой к ROM id: если заголовок разобран, ROM id задан и не совпадает с
    /// RomTag заголовка (без учёта регистра), к замечаниям добавляется несовпадение ROM.
    /// </summary>
    public static ClusterPatchValidation ValidateForRomId(byte[] patch, string? romId)
    {
        // Byte-level ROM matching is skipped here; only the text tag is compared.
        ClusterPatchValidation basic = Validate(patch, null);
        ClusterPatchHeader? header = basic.Header;
        if (header is null || string.IsNullOrEmpty(romId))
        {
            return basic;
        }
        if (string.Equals(RomTag(header), romId, StringComparison.OrdinalIgnoreCase))
        {
            return basic;
        }
        // The record is copied, so the original validation result is left unchanged.
        return basic with
        {
            Problems = basic.Problems.Concat(new[] { "cluster.patch.invalid.rom_mismatch" }).ToArray()
        };
    }

    /// <summary>
    /// ROM id по байтам заголовка: RomMatch1 и RomMatch2 заглавными hex-парами.
    /// </summary>
    public static string RomTag(ClusterPatchHeader header)
    {
        // RomMatch1 0x1A and RomMatch2 0x8C give "1A8C".
        return $"{header.RomMatch1:X2}{header.RomMatch2:X2}";
    }

    /// <summary>True для смещений OffsetVwk501 и OffsetVwk503.</summary>
    public static bool IsPatchOffset(int offset)
    {
        return offset == OffsetVwk501 || offset == OffsetVwk503;
    }

    /// <summary>
    /// Текст замечаний проверки для оператора: l переводит ключ, Fallback даёт текст по
    /// умолчанию. Неизвестный ключ показывается как пришёл. Без замечаний - null.
    /// </summary>
    public static string? DescribeProblems(ClusterPatchValidation result, Func<string, string, string> l)
    {
        if (result.Problems.Count == 0)
        {
            return null;
        }
        // The fallback is passed alongside the key so l can return it when it has no translation.
        IEnumerable<string> lines = result.Problems.Select(key => "- " + l(key, Fallback(key)));
        return string.Join(Environment.NewLine, lines);
    }

    private static string Fallback(string key)
    {
        switch (key)
        {
            case "cluster.patch.invalid.too_short":
                return "The file is shorter than a patch header (6 bytes).";
            case "cluster.patch.invalid.empty_slot":
                return "The header looks like an empty EEPROM slot, not a patch.";
            case "cluster.patch.invalid.empty_body":
                return "The patch contains neither code nor data.";
            case "cluster.patch.invalid.odd_body":
                return "Code and data lengths must add up to an even number.";
            case "cluster.patch.invalid.short_data":
                return "The data block is too short to hold a single replacement.";
            case "cluster.patch.invalid.data_alignment":
                return "The data block length does not match whole replacements plus a trailer.";
            case "cluster.patch.invalid.truncated":
                return "The file is shorter than the length stated in the header.";
            case "cluster.patch.invalid.checksum":
                return "The patch checksum does not match its contents.";
            case "cluster.patch.invalid.rom_mismatch":
                return "The patch targets a different ROM version than this cluster.";
            default:
                return key;
        }
    }

    /// <summary>
    /// Замены из блока данных: (адрес, новое значение) по порядку, как идут в пакете. Адрес -
    /// три байта, старший первым. Пустой список, если заголовка нет или пакет обрезан.
    /// </summary>
    public static IReadOnlyList<(int Offset, byte NewValue)> Replacements(byte[] patch)
    {
        List<(int Offset, byte NewValue)> result = new List<(int Offset, byte NewValue)>();
        ClusterPatchHeader? header = ClusterPatchHeaderReader.Parse(patch);
        if (header is null || patch.Length < header.TotalLength)
        {
            return result;
        }
        int head = HeaderLength + header.CodeLength;
        // The loop stops before the 2-byte trailer; with DataLength 10 it reads entries at offsets
        // 0 and 4.
        for (int off = 0; off + ClusterPatchHeader.PatchEntryLength <= header.DataLength - ClusterPatchHeader.TrailerLength; off += ClusterPatchHeader.PatchEntryLength)
        {
            int e = head + off;
            // The address is big-endian: bytes 0x01 0x23 0x45 give 0x012345.
            int address = (patch[e] << 16) | (patch[e + 1] << 8) | patch[e + 2];
            result.Add((address, patch[e + ClusterPatchHeader.PatchEntryLength - 1]));
        }
        return result;
    }
}
