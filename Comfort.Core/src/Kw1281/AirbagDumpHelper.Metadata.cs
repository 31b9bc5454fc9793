/*
 * Holds the three patterns that ParseIdentMetadata tries in order to pull the part number, index,
 * system designation and versions out of one text: a full ECU line, a legacy ECU line, or a dump
 * file name.
 */
namespace Comfort.Core.Kw1281;

using System.Text.RegularExpressions;

/// <summary>
/// Public API for AirbagDumpHelper.
/// </summary>
public static partial class AirbagDumpHelper
{
    /// <summary>
    /// Needs a separate index, then a crash-sensor number of two to four digits and a four-digit
    /// software number after the system text.
    /// </summary>
    private static readonly Regex EcuLineRegex = new(
        @"(?<part>[0-9A-Z]{3}\s*[0-9A-Z]{3}\s*[0-9A-Z]{3}(?:\s*[0-9A-Z]{1,2})?)\s+(?<index>[0-9A-Z]{1,2})\s+(?<system>AIRBAG\s+VW(?:\s*[0-9A-Z\-]+)+)\s+(?<crash>\d{2,4})\s+(?<software>\d{4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Has no index group, so any index stays fused to the part number and is split off afterwards.
    /// </summary>
    private static readonly Regex LegacyEcuLineRegex = new(
        @"(?<part>[0-9A-Z]{3}\s*[0-9A-Z]{3}\s*[0-9A-Z]{3}(?:\s*[0-9A-Z]{1,2})?)\s+(?<system>AIRBAG\s+VW(?:\s*[0-9A-Z\-]+)+)\s+V(?<software>\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Fields may be split by spaces or underscores, and the match must end at .BIN, an underscore
    /// or the end of the text.
    /// </summary>
    private static readonly Regex DumpFileNameRegex = new(
        @"(?<part>[0-9A-Z]{9,11})[\s_]+(?<index>[0-9A-Z]{1,2})[\s_]+(?<system>AIRBAG(?:[_\s]+[A-Z0-9]+)+)[\s_]+(?<crash>\d{2,4})[\s_]+(?<software>\d{4})(?:\.BIN|_|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
