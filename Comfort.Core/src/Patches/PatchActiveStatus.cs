namespace Comfort.Core.Patches;

/// <summary>
/// Unknown is the zero value, so an unassigned status reads as Unknown.
/// </summary>
public enum PatchActiveStatus
{
    Unknown,
    NotActive,
    Active,
    Incompatible
}
