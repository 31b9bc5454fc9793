/*
 * Holds the five-digit fault-code pattern and the two code sets that the crash-data and
 * manual-hint detectors check each matched code against.
 */
namespace Comfort.Core.Kw1281;

using System.Text.RegularExpressions;

/// <summary>
/// Public API for AirbagDumpHelper.
/// </summary>
public static partial class AirbagDumpHelper
{
    /// <summary>
    /// The word boundaries stop a longer run of digits from yielding a five-digit code, so 123456
    /// gives no match.
    /// </summary>
    private static readonly Regex DtcCodeRegex = new(
        @"\b(?<code>\d{5})\b",
        RegexOptions.Compiled);

    private static readonly HashSet<string> CrashDataDtcCodes = new(StringComparer.Ordinal)
    {
        "00595",
        "01214",
        "01226",
        "01227",
        "01635",
        "01650",
        "01651",
    };

    private static readonly HashSet<string> ManualHintDtcCodes = new(StringComparer.Ordinal)
    {
        "01044",
        "01224",
    };
}
