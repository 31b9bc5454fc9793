namespace Comfort.Core.Patches;

/// <summary>
/// Identifies one cluster variant that a patch catalog can target.
/// Keys are normalized so a reviewed patch definition and a live backup
/// can match even when case or punctuation differ.
/// </summary>
public sealed record ClusterPatchTarget(string PartNumber, string RomId, string ImmoId)
{
  /// <summary>Stable catalog/lookup key: "PART_ROM", or "PART_ROM_IMMO"
  /// once an ImmoId is known.</summary>
  public string Key
  {
    get
    {
      var segments = Normalize(PartNumber) + "_" + Normalize(RomId);
      var immo = FingerprintImmoId(ImmoId);
      // Without an immo id the key has two segments, e.g. "1234A_R7"; with one it gains a third,
      // e.g. "1234A_R7_" plus 8 hex chars.
      return immo is null ? segments : segments + "_" + immo;
    }
  }

  /// <summary>
  /// Match fingerprint for an immo id: trimmed, upper-cased SHA-256
  /// prefix. Null when the input is empty (nothing to match).
  /// <para>SECURITY: the immo id is an immobilizer/key-derived value. Hashing
  /// it means the key carries only 8 hex chars, never the raw token.</para>
  /// </summary>
  public static string? FingerprintImmoId(string? immoId)
  {
    // Trim and upper-case before hashing, so " ab12 " and "AB12" yield the same fingerprint and
    // the same Key.
    var trimmed = (immoId ?? "").Trim().ToUpperInvariant();
    if (trimmed.Length == 0) return null;
    var digest = System.Security.Cryptography.SHA256.HashData(
      System.Text.Encoding.UTF8.GetBytes(trimmed));
    // Keeps only the first 4 digest bytes, so every fingerprint is 8 upper-case hex chars;
    // distinct immo ids can share a fingerprint.
    return Convert.ToHexString(digest, 0, 4); // 8 hex chars
  }

  private static string Normalize(string value)
  {
    // Drops everything but letters and digits, so "12-34.a" and "1234A" produce the same segment.
    var cleaned = new string((value ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    // An empty or all-punctuation value becomes "unknown"; different blank inputs therefore share
    // one key segment.
    return cleaned.Length > 0 ? cleaned : "unknown";
  }
}

/// <summary>
/// One captured patch backup. <see cref="OriginalBytes"/> is a snapshot
/// of the contiguous range <see cref="Offset"/>..(Offset + length) read
/// from the cluster before the patch is enabled; writing it back is what
/// undoes that patch.
/// Immutable and library-only so it can be persisted anywhere and unit-tested
/// without a cluster attached.
/// </summary>
public sealed record ClusterPatchBackupEntry(
  string PatchId,
  int Offset,
  byte[] OriginalBytes,
  DateTime CapturedUtc,
  string? Label = null)
{
  public int Length => OriginalBytes.Length;

  /// <summary>
  /// Patch ids compare case-insensitively but the offset must match exactly; the same patch at
  /// another offset is a separate backup.
  /// </summary>
  public bool Matches(string patchId, int offset) =>
    string.Equals(PatchId, patchId, StringComparison.OrdinalIgnoreCase) && Offset == offset;
}

/// <summary>
/// Pure, library-only planning and persistence rules for the per-cluster
/// backup-and-revert workflow. The caller reads real bytes off the cluster
/// first; everything here is deterministic so it is fully unit-testable
/// without a cluster attached.
/// </summary>
public static class ClusterPatchBackup
{
  /// <summary>
  /// True when no backup for this patch/offset exists yet — i.e. the caller
  /// should read the cluster now and capture before its first enable. A
  /// blank patch id is never capturable.
  /// </summary>
  public static bool ShouldCapture(
    IReadOnlyList<ClusterPatchBackupEntry> existing, string patchId, int offset) =>
    !string.IsNullOrWhiteSpace(patchId) && !existing.Any(e => e.Matches(patchId, offset));

  /// <summary>
  /// Builds a backup from bytes the caller already read off the cluster.
  /// Returns null when the arguments are invalid or the read size doesn't
  /// match the patch length — the caller must refuse to enable in that case,
  /// since a half-captured backup is worse than no backup.
  /// </summary>
  public static ClusterPatchBackupEntry? Capture(
    string patchId, int offset, int length,
    Func<int, int, byte[]?> readBytes,
    DateTime? capturedUtc = null,
    string? label = null)
  {
    // Rejects before calling readBytes, so invalid arguments never touch the cluster.
    if (string.IsNullOrWhiteSpace(patchId) || offset < 0 || length <= 0) return null;
    var bytes = readBytes(offset, length);
    // A short, long or null read is rejected, so a stored entry's Length always equals the
    // requested patch length.
    if (bytes is null || bytes.Length != length) return null;
    return new ClusterPatchBackupEntry(patchId, offset, bytes, capturedUtc ?? DateTime.UtcNow, label);
  }

  /// <summary>
  /// Returns the first match; Add keeps at most one entry per patch id and offset, so that is the
  /// first-captured backup.
  /// </summary>
  public static ClusterPatchBackupEntry? FindRevert(
    IReadOnlyList<ClusterPatchBackupEntry> existing, string patchId, int offset) =>
    existing.FirstOrDefault(e => e.Matches(patchId, offset));

  /// <summary>
  /// Appends the entry unless an equivalent one already exists (then this is
  /// a no-op and the original first-read backup is preserved).
  /// </summary>
  public static IReadOnlyList<ClusterPatchBackupEntry> Add(
    IReadOnlyList<ClusterPatchBackupEntry> existing, ClusterPatchBackupEntry entry) =>
    ShouldCapture(existing, entry.PatchId, entry.Offset)
      ? existing.Concat(new[] { entry }).ToList()
      : existing;

  /// <summary>
  /// Removes every entry matching the patch id and offset and always returns a new list, even when
  /// none matched.
  /// </summary>
  public static IReadOnlyList<ClusterPatchBackupEntry> Remove(
    IReadOnlyList<ClusterPatchBackupEntry> existing, string patchId, int offset) =>
    existing.Where(e => !e.Matches(patchId, offset)).ToList();

  /// <summary>
  /// Offset is padded to at least three hex digits, e.g. 0x0A0; larger offsets print in full.
  /// </summary>
  public static string Describe(ClusterPatchBackupEntry entry) =>
    string.Format(
      System.Globalization.CultureInfo.InvariantCulture,
      "patch backup {0}: offset 0x{1:X3}, {2} bytes, captured {3:yyyy-MM-dd HH:mm} UTC",
      entry.PatchId, entry.Offset, entry.Length, entry.CapturedUtc);
}

public sealed class ClusterPatchDefinition
{
  public ClusterPatchKind Kind { get; init; }

  public int DefaultOffset { get; init; }

  public byte[] Bytes { get; init; }

  public byte? BitMask { get; init; }

  /// <summary>True when the definition carries patch bytes.</summary>
  public bool IsVerified => Bytes is { Length: > 0 };

  public string Id { get; init; } = "";
  public string Family { get; init; } = "";
  public string RomId { get; init; } = "";
  public string SourceUrl { get; init; } = "";
  public byte[]? ExpectedOldBytes { get; init; }
}
