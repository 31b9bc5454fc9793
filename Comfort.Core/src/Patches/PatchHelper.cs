using System.Text;

namespace Comfort.Core.Patches;

/// <summary>
/// Patch signatures and module-ident parsing.
/// </summary>
public static class PatchHelper
{
    public const byte SafeOffValue = 198;

    /// <summary>Right-hand-drive flag inside the first coding byte at <see cref="SafeOffAddresses"/>.</summary>
    public const byte CodingRhdBit = 0x10;

    /// <summary>
    /// SAFE bit inside the first coding byte at <see cref="SafeOffAddresses"/>,
    /// active low (see <see cref="IsSafeEnabled"/>).
    /// </summary>
    public const byte CodingSafeBit = 0x40;

    /// <summary>Start of the door module window scanned for the patch.</summary>
    public const int MirrorScanStart = 0x2000;

    /// <summary>See <see cref="MirrorScanStart"/>.</summary>
    public const int MirrorScanLength = 0x200;

    /// <summary>Number of leading code bytes used as the byte-pattern search target.</summary>
    public const int MirrorAnchorLength = 8;

    /// <summary>Length of the patch code block.</summary>
    public const int MirrorCodeLength = 50;

    /// <summary>Length of the anchor (checksum + three constant bytes).</summary>
    public const int MirrorHeaderLength = 4;

    /// <summary>Offset of the <see cref="MirrorHeaderLength"/>-byte anchor relative to the patch code.</summary>
    public const int MirrorHeaderOffset = -MirrorHeaderLength;

    /// <summary>
    /// Returns true when <see cref="CodingSafeBit"/> is clear in the coding byte.
    /// </summary>
    public static bool IsSafeEnabled(byte codingByte2) =>
        (codingByte2 & CodingSafeBit) == 0;

    /// <summary>
    /// Sum of the code block and <see cref="MirrorHeaderTail"/>, plus 1,
    /// wrapped to a byte.
    /// </summary>
    public static byte MirrorChecksum(IReadOnlyList<byte> code)
    {
        if (code is null)
        {
            throw new ArgumentNullException(nameof(code));
        }

        // The byte accumulator wraps mod 256 on each addition.
        byte sum = 0;
        for (var i = 0; i < code.Count; i++)
        {
            sum += code[i];
        }

        foreach (var b in MirrorHeaderTail)
        {
            sum += b;
        }

        // For example, code {0x10, 0x20} gives 0x30, the tail adds up to 0x2F after wrapping, and
        // the +1 yields 0x30.
        return (byte)(sum + 1);
    }

    /// <summary>
    /// Builds the 4-byte patch anchor written by <see cref="MirrorPatchService.ApplyAsync"/>.
    /// </summary>
    /// <param name="code">The patch code the anchor describes.</param>
    public static byte[] BuildMirrorHeader(IReadOnlyList<byte> code)
    {
        var header = new byte[MirrorHeaderLength];
        header[0] = MirrorChecksum(code);
        // The tail fills bytes 1..3 after the checksum byte; the result is always
        // MirrorHeaderLength bytes long.
        Array.Copy(MirrorHeaderTail, 0, header, 1, MirrorHeaderTail.Length);
        return header;
    }

    /// <summary>
    /// Enabled anchor for <see cref="MirrorPatchReplacementCode"/> - the
    /// computed <see cref="MirrorChecksum"/> byte followed by the constant
    /// <see cref="MirrorHeaderTail"/> bytes.
    /// </summary>
    public static byte[] MirrorHeaderEnabled => BuildMirrorHeader(MirrorPatchReplacementCode);

    /// <summary>First index where <paramref name="needle"/> appears in <paramref name="haystack"/>, or -1.</summary>
    public static int FindPattern(byte[] haystack, byte[] needle)
    {
        if (haystack is null || needle is null || haystack.Length == 0 ||
            needle.Length == 0 || needle.Length > haystack.Length)
        {
            return -1;
        }

        // The upper bound is inclusive, so a needle ending at the last byte still matches.
        for (var i = 0; i <= haystack.Length - needle.Length; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Compares a whole range, not a prefix; false when the range does not fit
    /// in <paramref name="haystack"/>.
    /// </summary>
    public static bool MatchesAt(byte[] haystack, int offset, IReadOnlyList<byte> needle)
    {
        if (haystack is null || needle is null)
        {
            return false;
        }

        // A needle that runs past the end fails instead of matching as a prefix.
        if (offset < 0 || offset + needle.Count > haystack.Length)
        {
            return false;
        }

        for (var i = 0; i < needle.Count; i++)
        {
            if (haystack[offset + i] != needle[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Search for <see cref="MirrorPatchOriginalCode"/> (factory build) or
    /// <see cref="MirrorPatchReplacementCode"/> (already patched) in
    /// <paramref name="dump"/>, returning the code-block offset or -1.
    /// </summary>
    public static int FindMirrorCodeBlock(byte[] dump)
    {
        if (dump is null)
        {
            return -1;
        }

        var factoryAnchor = new byte[MirrorAnchorLength];
        var patchedAnchor = new byte[MirrorAnchorLength];
        Array.Copy(MirrorPatchOriginalCode, factoryAnchor, MirrorAnchorLength);
        Array.Copy(MirrorPatchReplacementCode, patchedAnchor, MirrorAnchorLength);

        // The factory code is searched first; the patched code is searched only if no factory
        // anchor is found. Only the first 8 bytes are compared.
        var code = FindPattern(dump, factoryAnchor);
        if (code < 0)
        {
            code = FindPattern(dump, patchedAnchor);
        }

        // This also turns -1 into -1. It rejects a block found in the first four bytes, since its
        // header would lie before the window.
        if (code + MirrorHeaderOffset < 0)
        {
            return -1;
        }

        return code;
    }

    /// <summary>
    /// True when the dump is blank: >=95% of bytes are <c>0x00</c>/<c>0xFF</c>,
    /// or every 8-byte paragraph ends in six <c>0xFF</c> bytes (counter pattern).
    /// </summary>
    public static bool LooksUnreadable(byte[] dump)
    {
        if (dump is null || dump.Length == 0)
        {
            return true;
        }

        var markers = 0;
        foreach (var b in dump)
        {
            if (b == 0x00 || b == 0xFF)
            {
                markers++;
            }
        }

        // For example, the 0x200-byte window (512 bytes) needs at least 487 bytes of 0x00 or 0xFF,
        // because 487*100 >= 512*95.
        if (markers * 100 >= dump.Length * 95)
        {
            return true;
        }

        // The length guard ensures every 8-byte group is complete, so para + 7 stays in range.
        if (dump.Length >= 64 && dump.Length % 8 == 0)
        {
            var counter = true;
            for (var para = 0; para < dump.Length && counter; para += 8)
            {
                // Bytes 0 and 1 of each group may hold anything; only bytes 2..7 must all be 0xFF.
                for (var k = 2; k < 8; k++)
                {
                    if (dump[para + k] != 0xFF)
                    {
                        counter = false;
                        break;
                    }
                }
            }

            if (counter)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the module ident burned into a dump window. The ident is printable
    /// ASCII (0xF5 standing for 'ü') and ends at the first other byte.
    /// </summary>
    public static string? ReadDoorModuleIdent(byte[] dump)
    {
        if (dump is null)
        {
            return null;
        }

        // The ident starts with this part-number prefix.
        var marker = Encoding.ASCII.GetBytes("1C09598");
        var offset = FindPattern(dump, marker);
        if (offset < 0)
        {
            return null;
        }

        var sb = new StringBuilder();
        // The ident runs from the marker to the first byte that is neither printable ASCII nor
        // 0xF5, or to the end of the dump.
        for (var i = offset; i < dump.Length; i++)
        {
            var b = dump[i];
            if (b >= 32 && b < 127)
            {
                sb.Append((char)b);
                continue;
            }

            if (b == 0xF5)
            {
                sb.Append('ü');
                continue;
            }

            break;
        }

        // An ident that is only spaces becomes null.
        var ident = sb.ToString().Trim();
        return ident.Length == 0 ? null : ident;
    }

    /// <summary>Coding bytes read by the pre-flight check.</summary>
    public static readonly int[] SafeOffAddresses = { 4358, 4359, 4360 };

    /// <summary>Disabled anchor.</summary>
    public static readonly byte[] MirrorHeaderDisabled = { 0xFF, 0xFF, 0xFF, 0xFF };

    /// <summary>The constant three bytes behind the computed checksum byte in the enabled anchor.</summary>
    public static readonly byte[] MirrorHeaderTail = { 0x01, 0xFF, 0xFF };

    /// <summary>Factory code block.</summary>
    public static readonly byte[] MirrorPatchOriginalCode =
    {
        0x81, 0xC6, 0xFE, 0x1B, 0x4C, 0x26, 0x05, 0xA6,
        0x8C, 0xC7, 0xFE, 0x1B, 0xC6, 0xFE, 0x1A, 0x27,
        0x04, 0x4F, 0xC7, 0xFE, 0x1A, 0x81, 0x81, 0x81,
        0x81, 0x81, 0x81, 0x81, 0x81, 0x81, 0x81, 0x81,
        0x81, 0x81, 0x81, 0x81, 0x81, 0x81, 0x81, 0x81,
        0x81, 0x81, 0x81, 0x81, 0x81, 0x81, 0x81, 0x81,
        0x81, 0x81
    };

    /// <summary>Patched code block.</summary>
    public static readonly byte[] MirrorPatchReplacementCode =
    {
        0x81, 0x45, 0xFE, 0x1A, 0xA6, 0x8C, 0xE7, 0x01,
        0x7F, 0xB6, 0x86, 0xA0, 0x20, 0xBA, 0x5F, 0x45,
        0x02, 0x97, 0xEA, 0x3C, 0x26, 0xEA, 0xE6, 0x44,
        0x44, 0x62, 0xFA, 0x41, 0xA4, 0x0A, 0x41, 0xA7,
        0x07, 0x41, 0x23, 0x09, 0x41, 0x26, 0x06, 0x81,
        0x16, 0xD5, 0xCC, 0xD4, 0x4C, 0x1A, 0xD5, 0xCC,
        0xD4, 0x1B
    };
}
