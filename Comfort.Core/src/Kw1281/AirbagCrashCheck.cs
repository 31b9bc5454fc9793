namespace Comfort.Core.Kw1281;

/// <summary>
/// Result of the crash-safety check on the airbag controller.
/// </summary>
public sealed record AirbagCrashCheck(
    AirbagCrashDataStatus Status,
    /// <summary>Already-interpreted text for the UI.</summary>
    string Detail,
    IReadOnlyList<string> FaultHints,
    /// <summary>One English line for file logs.</summary>
    string LogLine);
