namespace Comfort.Core.Patches;

/// <summary>One byte-level difference between the dump and what must be written.</summary>
public sealed record MirrorPatchWrite(int Address, byte OldValue, byte NewValue);

/// <summary>
/// Result of scanning the door module window for the mirror patch.
/// </summary>
public sealed record MirrorScanResult(
    MirrorScanState State,
    int? CodeAddress,
    bool? PatchEnabled,
    string? DoorIdent,
    IReadOnlyList<MirrorPatchWrite> PendingWrites)
{
    /// <summary>The patch's anchor begins 4 bytes before the code block.</summary>
    public int? HeaderAddress => CodeAddress is { } code ? code + PatchHelper.MirrorHeaderOffset : null;

    /// <summary>
    /// True if any code or header byte differs from the target, including a block that still has
    /// the factory code.
    /// </summary>
    public bool NeedsWrites => PendingWrites.Count > 0;

    /// <summary>
    /// The application version stamped into the module ident, or null when the
    /// ident is in a form we do not recognise. The last token of the ident is
    /// taken as the software version when it is four digits.
    /// </summary>
    public string? DoorBoardVersion
    {
        get
        {
            if (string.IsNullOrWhiteSpace(DoorIdent))
            {
                return null;
            }

            // Trailing spaces are trimmed first, so "X 1234 " still yields "1234".
            var ident = DoorIdent.TrimEnd();
            var lastSpace = ident.LastIndexOf(' ');
            // No space means there is a single token, and a trailing space means an empty last
            // token; both give null.
            if (lastSpace < 0 || lastSpace == ident.Length - 1)
            {
                return null;
            }

            var candidate = ident[(lastSpace + 1)..];
            // For example, "ABC 1234" gives "1234", while "ABC 12A4" and "ABC 12345" give null.
            return candidate.Length == 4 && candidate.All(char.IsDigit)
                ? candidate
                : null;
        }
    }
}
