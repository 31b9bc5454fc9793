namespace Comfort.Core.Kw1281;

/// <summary>
/// Ok is the first member and therefore the zero value, so an unassigned outcome reads as Ok.
/// </summary>
public enum EepromDumpOutcome
{
    Ok,
    BadAddress,
    FileNotCreated,
    Failed
}
