/*
 * Holds a fixed catalog of cluster firmware patches as data. Each entry names a firmware family, a
 * ROM identifier, a patch kind, a default offset, a source page and the bytes to write. The
 * multi-row payloads are written as spaced hex text and turned into arrays by ParseHex while the
 * static list All is built during class initialization, so each is parsed once. ToHexString goes
 * the other way and emits the same spaced, uppercase form that ParseHex accepts, so a byte array
 * can be shown or edited as text and parsed back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Comfort.Core.Patches;

namespace Comfort.Modules.Cluster.Windows;

/// <summary>
/// Кураторский каталог прошивок и патчей кластера: прогрессия стрелки спидометра,
/// LED-патчи (полная прогрессия, staging), отключение прогрессии, светодиод круиз-контроля
/// и приветственное сообщение — для каждой поддерживаемой прошивки.
/// </summary>
public static class ClusterPatchCatalog
{
    /// <summary>
    /// SourceUrl for the three VWK501MH LED full-sweep entries and for the 501 staging and
    /// sweep-off entries, which both exist only for RomId 10A4.
    /// </summary>
    private const string Hayperek501Full = "https://ledsweep.example/en/2024/12/07/vw501mh-led-fullsweep-patch/";
    /// <summary>
    /// SourceUrl for the single VWK503MH LED full-sweep entry.
    /// </summary>
    private const string Hayperek503Full = "https://ledsweep.example/en/2024/12/16/vwk503mh-led-fullsweep-patch/";
    /// <summary>
    /// SourceUrl for the three VWK501MH needle-sweep entries, one per RomId 92A3, 00A4 and 10A4.
    /// </summary>
    private const string Graeme501Sweep = "https://www.needlesweep.example/sweep501mh/sweep501mh.html";
    /// <summary>
    /// SourceUrl for the single VWK503MH needle-sweep entry.
    /// </summary>
    private const string Graeme503Sweep = "https://www.needlesweep.example/sweep503mh/sweep503mh.html";
    /// <summary>
    /// Shared by all eight single-byte entries, the cruise-control LED and welcome-message patches
    /// of both families. These are constants, so they are already available when the static list
    /// below is initialized.
    /// </summary>
    private const string GraemeClusterProg = "http://www.needlesweep.example/clusterprog/clusterprog.html";

    /// <summary>Парсит строку вида "2A 16 66" в байты; бросает понятную ошибку при кривом вводе.</summary>
    public static byte[] ParseHex(string hex)
    {
        // A null separator array splits on any whitespace, so spaces, tabs and the "\r\n" row
        // breaks used in the catalog all separate tokens. RemoveEmptyEntries drops the empty
        // pieces that "\r\n" or doubled spaces would leave. Null, empty or all-blank input yields
        // no tokens and so an empty array, not an exception.
        var tokens = (hex ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // One output byte per token. For example, "2A 16 66" gives three tokens and the array {
        // 0x2A, 0x16, 0x66 }.
        var bytes = new byte[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            // The length check rejects tokens such as "A" or "0AB" before parsing. Any two-digit
            // hex token fits in a byte, so TryParse can then fail only on non-hex characters such
            // as "G1". Lowercase digits like "2a" are accepted. The parsed value is written
            // straight into bytes[i] through the out argument.
            if (tokens[i].Length != 2 || !byte.TryParse(tokens[i], NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out bytes[i]))
            {
                // The reported position is the one-based token index, so "2A ZZ 66" fails on 'ZZ'
                // at position 2. Because the method throws, no partly filled array ever reaches
                // the caller.
                throw new FormatException($"Некорректный hex-байт: '{tokens[i]}' (позиция {i + 1}). Ожидались пары символов 00-FF через пробел.");
            }
        }
        // Reached only when every token parsed. The array length always equals the token count.
        return bytes;
    }

    /// <summary>
    /// Formats each byte as two uppercase hex digits separated by single spaces. For example, {
    /// 0x2A, 0x0F } becomes "2A 0F" and an empty array becomes an empty string. ParseHex applied to
    /// this output returns the same bytes, while ToHexString(ParseHex(s)) normalizes case and
    /// whitespace in s.
    /// </summary>
    public static string ToHexString(byte[] bytes)
    {
        // Three characters per byte covers two digits plus a separator, which is one more than
        // needed, so the builder does not grow.
        var sb = new StringBuilder(bytes.Length * 3);
        for (int i = 0; i < bytes.Length; i++)
        {
            // The separator goes before every byte except the first, leaving no leading or
            // trailing space.
            if (i > 0) sb.Append(' ');
            // "X2" pads to two digits, so 0x0F becomes "0F", not "F", keeping the text readable by
            // ParseHex's two-character rule.
            sb.Append(bytes[i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Built once during static initialization, in the order written: VWK501MH needle-sweep, LED
    /// full-sweep, staging and sweep-off entries, then the VWK503MH entries, then the
    /// cruise-control LED and welcome-message entries for both families, eighteen in all. Every
    /// ParseHex call runs here, so a malformed payload throws a FormatException that surfaces as a
    /// TypeInitializationException on the first access to the class, and the class stays unusable
    /// for the rest of the process. Ids are distinct and follow the pattern of kind prefix, family
    /// number, underscore and lowercase RomId, but nothing in the list enforces this.
    /// </summary>
    public static readonly IReadOnlyList<ClusterPatchDefinition> All = new List<ClusterPatchDefinition>
    {
        // ---- Speedometer needle sweep: 501 — три варианта прошивки ----
        new ClusterPatchDefinition
        {
            // The multi-row entries take DefaultOffset from the header reader's constant for their
            // family and leave ExpectedOldBytes unset. The eight single-byte entries further down
            // instead use literal offsets and pair one replacement byte with a one-byte
            // ExpectedOldBytes: the three VWK501MH ROMs share one offset per kind, and the
            // VWK503MH ROM has its own. Each payload is a series of string rows joined with "\r\n"
            // only for layout; ParseHex treats those breaks as ordinary whitespace, so rows may be
            // rewrapped freely, but every token must remain a two-digit hex pair.
            Id = "sweep501_92a3", Family = "VWK501MH", RomId = "92A3",
            Kind = ClusterPatchKind.NeedleSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Graeme501Sweep,
            Bytes = ParseHex(
                "97 1A 7E 01 92 A3 00 00 00 00 00 00 00 00 00 0A A4 02 85 02 0A 0A 65 02 84 02 4C 24 85 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 AD 38 08 29 07 C9 05 90 02 A9 04 0A 4C 18 A5 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 5A AC BA 0C A5 8A C9 0E F0 06 9C F8 0F 4C F3 0F AD F7 0F F0 09 E0 0E\r\n" +
                "D0 F4 9C F7 0F 80 EF AD F8 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 5F A2 25\r\n" +
                "8E 2F 0B A2 1E A9 01 8D F8 0F C0 03 90 18 C0 0E B0 14 A9 CF 8D 6E 02 A9 F1 8D 70 02 A9 0F 8D 71\r\n" +
                "02 8D 6F 02 80 10 C0 1B B0 33 9C 6E 02 9C 6F 02 9C 70 02 9C 71 02 AD B0 16 8D 72 02 AD B1 16 9C\r\n" +
                "73 02 AD 20 17 8D 6C 02 AD 21 17 8D 6D 02 A9 02 14 81 A9 20 1C 2E 0B 7A 68 A9 5D 48 5A 7A 7C 5F\r\n" +
                "56 01 00 00 01 85 1C 4C 01 85 1E 0E 00 A5 12 4C 00 A5 14 0F 00 57 49 4C 00 57 4B 0F 00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "sweep501_00a4", Family = "VWK501MH", RomId = "00A4",
            Kind = ClusterPatchKind.NeedleSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Graeme501Sweep,
            Bytes = ParseHex(
                "F0 1A 80 01 00 A4 00 00 00 00 00 00 00 00 00 00 00 0A A4 02 85 02 0A 0A 65 02 84 02 4C 24 85 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 F0 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 AD 36 08 29 07 C9 05 90 02 A9 04 0A 4C 18 A5 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 5A AC B8 0C A5 8A C9 0E F0 06 9C F8 0F 4C F3 0F AD F7 0F F0 09\r\n" +
                "E0 0E D0 F4 9C F7 0F 80 EF AD F8 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 5F\r\n" +
                "A2 25 8E 2D 0B A2 1E A9 01 8D F8 0F C0 03 90 18 C0 0E B0 14 A9 CF 8D 6E 02 A9 F1 8D 70 02 A9 0F\r\n" +
                "8D 71 02 8D 6F 02 80 10 C0 1B B0 33 9C 6E 02 9C 6F 02 9C 70 02 9C 71 02 AD B0 16 8D 72 02 AD B1\r\n" +
                "16 9C 73 02 AD 20 17 8D 6C 02 AD 21 17 8D 6D 02 A9 02 14 81 A9 20 1C 2C 0B 7A 68 A9 5D 48 5A 7A\r\n" +
                "7C 5F 56 01 00 00 01 85 1C 4C 01 85 1E 0E 00 A5 12 4C 00 A5 14 0F 00 57 49 4C 00 57 4B 0F 00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "sweep501_10a4", Family = "VWK501MH", RomId = "10A4",
            Kind = ClusterPatchKind.NeedleSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Graeme501Sweep,
            Bytes = ParseHex(
                "16 1A 7E 01 10 A4 00 00 00 00 00 00 00 00 00 0A A4 02 85 02 0A 0A 65 02 84 02 4C 24 85 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 AD 38 08 29 07 C9 05 90 02 A9 04 0A 4C 18 A5 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 5A AC BA 0C A5 8A C9 0E F0 06 9C F8 0F 4C F3 0F AD F7 0F F0 09 E0 0E\r\n" +
                "D0 F4 9C F7 0F 80 EF AD F8 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 5F A2 25\r\n" +
                "8E 2F 0B A2 1E A9 01 8D F8 0F C0 03 90 18 C0 0E B0 14 A9 CF 8D 6E 02 A9 F1 8D 70 02 A9 0F 8D 71\r\n" +
                "02 8D 6F 02 80 10 C0 1B B0 33 9C 6E 02 9C 6F 02 9C 70 02 9C 71 02 AD B0 16 8D 72 02 AD B1 16 9C\r\n" +
                "73 02 AD 20 17 8D 6C 02 AD 21 17 8D 6D 02 A9 02 14 81 A9 20 1C 2E 0B 7A 68 A9 5D 48 5A 7A 7C 5F\r\n" +
                "56 01 00 00 01 85 1C 4C 01 85 1E 0E 00 A5 12 4C 00 A5 14 0F 00 57 49 4C 00 57 4B 0F 00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "fullsweep501_92a3", Family = "VWK501MH", RomId = "92A3",
            Kind = ClusterPatchKind.LedFullSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Hayperek501Full,
            Bytes = ParseHex(
                "2A 16 66 01 92 A3 5A AC BA 0C A5 8A C9 0E F0 06 9C 0E 0F 4C 09 0F AD 0D 0F F0 09 E0 0E D0 F4 9C\r\n" +
                "0D 0F 80 EF AD 0E 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 58 A2 25 8E 2F 0B\r\n" +
                "A2 1E A9 01 8D 0E 0F C0 03 90 26 C0 0E B0 22 A9 CF 8D 6E 02 A9 F1 8D 70 02 A9 0F 8D 71 02 8D 6F\r\n" +
                "02 A9 05 8D 73 02 9C 72 02 8D 6D 02 9C 6C 02 80 1C C0 1B B0 1E 9C 6E 02 9C 6F 02 9C 70 02 9C 71\r\n" +
                "02 9C 73 02 9C 72 02 9C 6D 02 9C 6C 02 7A 68 A9 5D 48 5A 7A 7C 5F 56 01 00 AD 0D 0F D0 32 64 03\r\n" +
                "64 02 64 01 9C C1 0A 9C C2 0A AC BA 0C C0 20 B0 1F C0 18 90 02 A0 00 B9 76 0F 8D C1 0A B9 92 0F\r\n" +
                "8D C2 0A A5 43 25 FE 19 AE 0F 8D 86 1F 4C 01 C8 4C E2 C6 00 00 00 00 00 00 00 00 00 00 00 00 5B\r\n" +
                "70 61 74 63 68 00 62 79 5D 00 00 00 00 00 00 5B 68 61 79 70 65 72 65 6B 5D 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 01 01 03 03 03 03 07 07 07 07 07 03 03 03 03 01 01 01 00 00 00 00 00 00 00 00 00 00\r\n" +
                "80 81 C1 C5 C7 E7 EF EF EF EF EF E7 C7 C5 C1 81 80 80 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 01 01 01 01 01 01 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 01 45 2A 16 01 45 2B 0F 00 57 49 4C 00 57 4A 7C 00 57 4B 0E\r\n" +
                "00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "fullsweep501_00a4", Family = "VWK501MH", RomId = "00A4",
            Kind = ClusterPatchKind.LedFullSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Hayperek501Full,
            Bytes = ParseHex(
                "FB 16 56 01 00 A4 5A AC B8 0C A5 8A C9 0E F0 06 9C 0C 0F 4C 07 0F AD 0B 0F F0 09 E0 0E D0 F4 9C\r\n" +
                "0B 0F 80 EF AD 0C 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 58 A2 25 8E 2D 0B\r\n" +
                "A2 1E A9 01 8D 0C 0F C0 03 90 26 C0 0E B0 22 A9 CF 8D 6E 02 A9 F1 8D 70 02 A9 0F 8D 71 02 8D 6F\r\n" +
                "02 A9 05 8D 73 02 9C 72 02 8D 6D 02 9C 6C 02 80 1C C0 1B B0 1E 9C 6E 02 9C 6F 02 9C 70 02 9C 71\r\n" +
                "02 9C 73 02 9C 72 02 9C 6D 02 9C 6C 02 7A 68 A9 5D 48 5A 7A 7C 5F 56 01 00 AD 0B 0F D0 32 64 03\r\n" +
                "64 02 64 01 9C BF 0A 9C C0 0A AC B8 0C C0 20 B0 1F C0 18 90 02 A0 00 B9 74 0F 8D BF 0A B9 90 0F\r\n" +
                "8D C0 0A A5 43 25 FE 19 AC 0F 8D 86 1F 4C 68 C7 4C 49 C6 00 00 00 00 00 00 00 00 00 00 00 00 5B\r\n" +
                "70 61 74 63 68 00 62 79 5D 00 00 00 00 00 00 5B 68 61 79 70 65 72 65 6B 5D 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 01 01 03 03 03 03 07 07 07 07 07 03 03 03 03 01 01 01 00 00 00 00 00 00 00 00 00 00\r\n" +
                "80 81 C1 C5 C7 E7 EF EF EF EF EF E7 C7 C5 C1 81 80 80 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 01 01 01 01 01 01 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 57 49 4C\r\n" +
                "00 57 4A 7A 00 57 4B 0E 01 44 91 14 01 44 92 0F 00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "fullsweep501_10a4", Family = "VWK501MH", RomId = "10A4",
            Kind = ClusterPatchKind.LedFullSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Hayperek501Full,
            Bytes = ParseHex(
                "A9 16 66 01 10 A4 5A AC BA 0C A5 8A C9 0E F0 06 9C 0E 0F 4C 09 0F AD 0D 0F F0 09 E0 0E D0 F4 9C\r\n" +
                "0D 0F 80 EF AD 0E 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 58 A2 25 8E 2F 0B\r\n" +
                "A2 1E A9 01 8D 0E 0F C0 03 90 26 C0 0E B0 22 A9 CF 8D 6E 02 A9 F1 8D 70 02 A9 0F 8D 71 02 8D 6F\r\n" +
                "02 A9 05 8D 73 02 9C 72 02 8D 6D 02 9C 6C 02 80 1C C0 1B B0 1E 9C 6E 02 9C 6F 02 9C 70 02 9C 71\r\n" +
                "02 9C 73 02 9C 72 02 9C 6D 02 9C 6C 02 7A 68 A9 5D 48 5A 7A 7C 5F 56 01 00 AD 0D 0F D0 32 64 03\r\n" +
                "64 02 64 01 9C C1 0A 9C C2 0A AC BA 0C C0 20 B0 1F C0 18 90 02 A0 00 B9 76 0F 8D C1 0A B9 92 0F\r\n" +
                "8D C2 0A A5 43 25 FE 19 AE 0F 8D 86 1F 4C 01 C8 4C E2 C6 00 00 00 00 00 00 00 00 00 00 00 00 5B\r\n" +
                "70 61 74 63 68 00 62 79 5D 00 00 00 00 00 00 5B 68 61 79 70 65 72 65 6B 5D 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 01 01 03 03 03 03 07 07 07 07 07 03 03 03 03 01 01 01 00 00 00 00 00 00 00 00 00 00\r\n" +
                "80 81 C1 C5 C7 E7 EF EF EF EF EF E7 C7 C5 C1 81 80 80 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 01 01 01 01 01 01 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 01 45 2A 16 01 45 2B 0F 00 57 49 4C 00 57 4A 7C 00 57 4B 0E\r\n" +
                "00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "ledstaging501_10a4", Family = "VWK501MH", RomId = "10A4",
            Kind = ClusterPatchKind.LedStaging, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Hayperek501Full,
            Bytes = ParseHex(
                "FE 16 66 01 10 A4 5A AC BA 0C A5 8A C9 0E F0 06\r\n" +
                "9C 15 0F 4C 10 0F AD 14 0F F0 09 E0 0E D0 F4 9C\r\n" +
                "14 0F 80 EF AD 15 0F D0 19 C0 03 B0 E6 E0 06 F0\r\n" +
                "0A E0 08 F0 0D E0 1E F0 09 80 5F A2 25 8E 2F 0B\r\n" +
                "A2 1E A9 01 8D 15 0F C0 03 90 18 C0 0E B0 14 A9\r\n" +
                "CF 8D 6E 02 A9 F1 8D 70 02 A9 0F 8D 71 02 8D 6F\r\n" +
                "02 80 10 C0 1B B0 33 9C 6E 02 9C 6F 02 9C 70 02\r\n" +
                "9C 71 02 AD B0 16 8D 72 02 AD B1 16 9C 73 02 AD\r\n" +
                "20 17 8D 6C 02 AD 21 17 8D 6D 02 A9 02 14 81 A9\r\n" +
                "20 1C 2E 0B 7A 68 A9 5D 48 5A 7A 7C 5F 56 01 00\r\n" +
                "AD 14 0F D0 32 64 03 64 02 64 01 9C C1 0A 9C C2\r\n" +
                "0A AC BA 0C C0 20 B0 1F C0 18 90 02 A0 00 B9 7D\r\n" +
                "0F 8D C1 0A B9 99 0F 8D C2 0A A5 43 25 FE 19 B5\r\n" +
                "0F 8D 86 1F 4C 01 C8 4C E2 C6 00 00 00 00 00 5B\r\n" +
                "70 61 74 63 68 00 62 79 5D 00 00 00 00 00 00 5B\r\n" +
                "68 61 79 70 65 72 65 6B 5D 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 01 01 03 03 03\r\n" +
                "03 07 07 07 07 07 03 03 03 03 01 01 01 00 00 00\r\n" +
                "00 00 00 00 00 00 00 80 81 C1 C5 C7 E7 EF EF EF\r\n" +
                "EF EF E7 C7 C5 C1 81 80 80 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 01 01 01 01 01 01 01 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 01 45 2A 16\r\n" +
                "01 45 2B 0F 00 57 49 4C 00 57 4A 7C 00 57 4B 0E\r\n" +
                "00 7F 00 00 01 85 1C 4C 01 85 1E 0E 00 A5 12 4C\r\n" +
                "00 A5 14 0F 00 57 49 4C 00 57 4B 0F 00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "sweepoff501_10a4", Family = "VWK501MH", RomId = "10A4",
            Kind = ClusterPatchKind.NeedleSweepOff, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk501,
            SourceUrl = Hayperek501Full,
            Bytes = ParseHex(
                "AF 9A 1A 00 10 A4 29 07 C9 05 90 02 A9 04 0A 4C\r\n" +
                "18 A5 A4 02 85 02 0A 0A 65 02 84 02 4C 24 85 00\r\n" +
                "00 A5 15 4C 00 A5 16 7C 00 A5 17 0E 01 85 1D 4C\r\n" +
                "01 85 1E 88 01 85 1F 0E 00 7F")
        },

        // ---- 503 ----
        new ClusterPatchDefinition
        {
            Id = "sweep503_00ae", Family = "VWK503MH", RomId = "00AE",
            Kind = ClusterPatchKind.NeedleSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk503,
            SourceUrl = Graeme503Sweep,
            Bytes = ParseHex(
                "56 1A A4 01 00 AE 5A AC C1 0C A5 8A C9 0E F0 06 9C 20 0F 4C 1B 0F AD 1F 0F F0 09 E0 0E D0 F4 9C\r\n" +
                "1F 0F 80 EF AD 20 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 63 A2 25 8E 37 0B\r\n" +
                "A2 1E A9 01 8D 20 0F C0 03 90 18 C0 0E B0 14 A9 CF 8D 70 02 A9 F1 8D 72 02 A9 0F 8D 73 02 8D 71\r\n" +
                "02 80 10 C0 1B B0 37 9C 70 02 9C 71 02 9C 72 02 9C 73 02 AD A8 16 8D 74 02 AD A9 16 9C 75 02 AD\r\n" +
                "08 17 8D 6E 02 AD 09 17 8D 6F 02 A9 02 14 81 A9 20 1C 36 0B 7A 68 68 A9 56 48 A9 0D 48 5A 7A 7C\r\n" +
                "0F 55 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 20 39 2C F0\r\n" +
                "18 8A 29 3F C9 0C F0 04 C9 0B D0 0D A9 23 CD D5 15 B0 06 8D D5 15 20 F4 8A A9 00 60 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 A9 40 2C 0F\r\n" +
                "16 F0 0F A9 08 24 36 F0 09 AD 13 16 29 F0 C9 30 D0 03 4C 65 E7 A9 01 2C F6 0A F0 01 60 4C 0F E7\r\n" +
                "FF FF FF FF FF FF FF FF FF FF 00 55 F9 4C 00 55 FA 83 00 55 FB 0E 01 66 86 0F 01 06 53 0F 01 36\r\n" +
                "E9 0F 00 7F")
        },
        new ClusterPatchDefinition
        {
            Id = "fullsweep503_00ae", Family = "VWK503MH", RomId = "00AE",
            Kind = ClusterPatchKind.LedFullSweep, DefaultOffset = ClusterPatchHeaderReader.OffsetVwk503,
            SourceUrl = Hayperek503Full,
            Bytes = ParseHex(
                "F4 16 60 01 00 AE 5A AC C1 0C A5 8A C9 0E F0 06 9C 25 0F 4C 20 0F AD 24 0F F0 09 E0 0E D0 F4 9C\r\n" +
                "24 0F 80 EF AD 25 0F D0 19 C0 03 B0 E6 E0 06 F0 0A E0 08 F0 0D E0 1E F0 09 80 68 A2 25 8E 37 0B\r\n" +
                "A2 1E A9 01 8D 25 0F C0 03 90 26 C0 0E B0 22 A9 CF 8D 70 02 A9 F1 8D 72 02 A9 0F 8D 73 02 8D 71\r\n" +
                "02 A9 05 8D 75 02 9C 74 02 8D 6F 02 9C 6E 02 80 1C C0 1B B0 18 9C 70 02 9C 71 02 9C 72 02 9C 73\r\n" +
                "02 9C 74 02 9C 75 02 9C 6E 02 9C 6F 02 C0 1E B0 12 A9 F8 14 C1 A9 D8 14 75 7A 68 68 A9 56 48 A9\r\n" +
                "0D 48 5A 7A 7C 0F 55 01 00 AD 24 0F D0 32 64 03 64 02 64 01 9C C9 0A 9C CA 0A AC C1 0C C0 1A B0\r\n" +
                "1F C0 18 90 02 A0 00 B9 8D 0F 8D C9 0A B9 A9 0F 8D CA 0A A5 43 25 FE 19 C5 0F 8D 86 1F 4C 30 C9\r\n" +
                "4C 11 C8 00 00 00 00 00 00 00 00 00 00 5B 70 61 74 63 68 00 62 79 5D 00 00 00 00 00 00 5B 68 61\r\n" +
                "79 70 65 72 65 6B 5D 00 00 00 00 00 00 00 00 00 00 00 00 00 01 01 03 03 0B 0B 0F 0F 0F 0F 0F 0B\r\n" +
                "0B 03 03 01 01 01 00 00 00 00 00 00 00 00 00 00 80 81 C1 C5 C7 E7 EF EF EF EF EF E7 C7 C5 C1 81\r\n" +
                "80 80 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 01 01 01 01 01 01 00 00 00 00 00 00 00 00\r\n" +
                "00 00 00 00 00 00 00 55 F9 4C 00 55 FA 83 00 55 FB 0E 01 46 59 26 01 46 5A 0F 00 3F")
        },

        // ---- Cruise Control LED ----
        new ClusterPatchDefinition { Id="cruisecontrolled_92a3", Family="VWK501MH", RomId="92A3", Kind=ClusterPatchKind.CruiseControlLed, DefaultOffset=0x01EE, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0xF9}, ExpectedOldBytes=new byte[]{0xE9} },
        new ClusterPatchDefinition { Id="cruisecontrolled_00a4", Family="VWK501MH", RomId="00A4", Kind=ClusterPatchKind.CruiseControlLed, DefaultOffset=0x01EE, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0xF9}, ExpectedOldBytes=new byte[]{0xE9} },
        new ClusterPatchDefinition { Id="cruisecontrolled_10a4", Family="VWK501MH", RomId="10A4", Kind=ClusterPatchKind.CruiseControlLed, DefaultOffset=0x01EE, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0xF9}, ExpectedOldBytes=new byte[]{0xE9} },
        new ClusterPatchDefinition { Id="cruisecontrolled_00ae", Family="VWK503MH", RomId="00AE", Kind=ClusterPatchKind.CruiseControlLed, DefaultOffset=0x0220, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0xF9}, ExpectedOldBytes=new byte[]{0xE9} },

        // ---- Приветственное сообщение (общий патч) ----
        new ClusterPatchDefinition { Id="welcomemsg_92a3", Family="VWK501MH", RomId="92A3", Kind=ClusterPatchKind.WelcomeMessage, DefaultOffset=0x0417, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0x6B}, ExpectedOldBytes=new byte[]{0x02} },
        new ClusterPatchDefinition { Id="welcomemsg_00a4", Family="VWK501MH", RomId="00A4", Kind=ClusterPatchKind.WelcomeMessage, DefaultOffset=0x0417, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0x6B}, ExpectedOldBytes=new byte[]{0x02} },
        new ClusterPatchDefinition { Id="welcomemsg_10a4", Family="VWK501MH", RomId="10A4", Kind=ClusterPatchKind.WelcomeMessage, DefaultOffset=0x0417, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0x6B}, ExpectedOldBytes=new byte[]{0x02} },
        new ClusterPatchDefinition { Id="welcomemsg_00ae", Family="VWK503MH", RomId="00AE", Kind=ClusterPatchKind.WelcomeMessage, DefaultOffset=0x044F, SourceUrl=GraemeClusterProg, Bytes=new byte[]{0x6B}, ExpectedOldBytes=new byte[]{0x02} },
    };
}
