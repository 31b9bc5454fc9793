namespace Comfort.Core.Kw1281;

/// <summary>
/// Comfort module family, told apart by the part-number prefix.
/// </summary>
public enum CcmFamily
{
    Unknown,
    CCM_1C0,
    CCM_1J0
}
