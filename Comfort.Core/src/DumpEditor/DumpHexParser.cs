using System.Globalization;
using System.Text;

namespace Comfort.Core.DumpEditor;

/// <summary>
/// Parses freeform HEX text into bytes — the tolerant clipboard paste of the dump
/// editor. Pure and testable core: the view resolves the clipboard's text itself
/// and passes it in, this layer never touches UI.
/// </summary>
public static class DumpHexParser
{
    /// <summary>
    /// "0x" prefixes are removed (→ blank space), all other non-hex characters
    /// drop silently. Parsing stops at the first unparsable pair — bytes already
    /// gathered stay in the list.
    /// </summary>
    public static bool TryParseBytes(
        string? input, Func<string, string, string> l,
        out List<byte> bytes, out string? error)
    {
        bytes = [];
        error = null;

        // Removing "0x" before dropping non-hex characters keeps its 0 from becoming a data digit;
        // "0x1F" yields "1F".
        var cleaned = System.Text.RegularExpressions.Regex.Replace(input ?? "", "0[xX]", " ");
        var hexOnly = new StringBuilder(cleaned.Length);
        foreach (var ch in cleaned)
        {
            // Uri.IsHexDigit accepts [0-9a-fA-F] only; every other character drops.
            if (Uri.IsHexDigit(ch))
                hexOnly.Append(ch);
        }
        var hex = hexOnly.ToString();

        // Input with no hex digits, including null, fails with the no-HEX message.
        if (hex.Length == 0)
        {
            error = l("dumpEditor.paste.no_hex", "Clipboard does not contain HEX data.");
            return false;
        }
        // An odd digit count fails before any byte is added, so the list stays empty.
        if (hex.Length % 2 != 0)
        {
            error = l("dumpEditor.paste.odd_length", "HEX string has an odd length.");
            return false;
        }

        for (var i = 0; i < hex.Length; i += 2)
        {
            // Every pair here is already two hex digits, so this branch is not expected to run;
            // the position given is the offset within the filtered digits, not the original text.
            if (!byte.TryParse(hex.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            {
                error = string.Format(CultureInfo.InvariantCulture,
                    l("dumpEditor.paste.hex_error_at", "HEX error at position {0}."), i);
                return false;
            }
            bytes.Add(b);
        }

        return true;
    }

    /// <summary>Search/fill cells (lenient): any parse failure returns false, never an exception.</summary>
    public static bool TryParseByte(string? text, out byte value)
        => byte.TryParse((text ?? "").Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
}
