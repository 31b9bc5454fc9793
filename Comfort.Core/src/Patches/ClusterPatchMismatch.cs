namespace Comfort.Core.Patches;

/// <summary>
/// Расхождение текущего содержимого по адресу патча с ожидаемым: ожидаемые старые байты и
/// найденные.
/// </summary>
public sealed record ClusterPatchMismatch(byte[]? Expected, byte[] Found);
