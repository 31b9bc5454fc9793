namespace Comfort.Core.Patches;

/// <summary>
/// Сводка по патчу зеркал двери: тексты для показа, найден ли патч и поддерживается ли версия.
/// IsUsable = найден и версия поддерживается.
/// </summary>
public sealed record MirrorPatchSummary(string DoorText, string DetectedText, bool Found, bool SupportedVersion)
{
    /// <summary>
    /// The patch is usable only when it is found and its version is supported; either alone is not
    /// enough.
    /// </summary>
    public bool IsUsable => Found && SupportedVersion;
}
