/*
 * Reads controller output and returns the number on the last line of the form "Adaptation value:
 * N". It throws InvalidDataException when there is no such line or when N is not a whole number
 * from 0 to 65535.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

public static class AdaptationCommandResult
{
    public static ushort ConfirmedValue(string output)
    {
        // Multiline anchors each line, and the optional \r lets CRLF output match; the last match
        // wins, so "Adaptation value: 5" followed by "Adaptation value: 7" gives 7.
        var matches = Regex.Matches(output, @"^Adaptation value: (\d+)\r?$", RegexOptions.Multiline);
        if (matches.Count == 0 || !ushort.TryParse(matches[^1].Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException("The controller did not return a confirmed adaptation value.");
        return value;
    }
}
