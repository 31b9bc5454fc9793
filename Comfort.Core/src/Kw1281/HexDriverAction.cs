namespace Comfort.Core.Kw1281;

/// <summary>
/// None is the zero value, so an unassigned action reads as None.
/// </summary>
public enum HexDriverAction
{
    None,
    Install,
    Restore
}
