using System.Collections.Generic;
using System.Linq;

namespace Comfort.Core.Kw1281;

/// <summary>
/// One entry of the unit list: the unit, its display text, whether it can be chosen and whether it is shown.
/// </summary>
public sealed record EasyCcmUnitOption(
    CcmCodingUnit Unit,
    string Text,
    bool IsEnabled,
    bool IsSelected);

/// <summary>
/// State of the units around the selected module: which units have a coding layout for the identified
/// variant, which ones answered and what was loaded into them. Everything here is pure and synchronous;
/// the window only renders it.
/// </summary>
public sealed class EasyCcmUnitsPresenter
{
    /// <summary>Longest window any unit exposes.</summary>
    public const int MaxByteCount = 10;

    private readonly bool _debugMode;
    private readonly Dictionary<CcmCodingUnit, UnitState> _states = new();
    private IReadOnlyCollection<CcmCodingUnit>? _identifiedDoors;

    public EasyCcmUnitsPresenter(CcmFamily family, string revisionSuffix, bool debugMode)
    {
        Family = family;
        // Normalized once here so that layout lookup, note keys and description keys all see the
        // same suffix; " abc " and "ABC" pick the same layout.
        RevisionSuffix = (revisionSuffix ?? string.Empty).Trim().ToUpperInvariant();
        _debugMode = debugMode;
        // Every unit gets a state up front, so State and CurrentState can index the dictionary
        // without a missing-key check.
        foreach (var unit in CcmCodingUnits.All)
        {
            var layout = CcmCodingUnits.Layout(unit, family, RevisionSuffix);
            // A unit with no layout gets zero-length arrays, so ApplyRead and ApplyLoaded drop
            // every byte for it instead of failing.
            var count = layout?.ByteCount ?? 0;
            _states[unit] = new UnitState
            {
                Unit = unit,
                Layout = layout,
                Read = new byte[count],
                Edited = new byte[count],
                HasRead = new bool[count],
                HasEdited = new bool[count],
            };
        }
    }

    /// <summary>Identified family of the module.</summary>
    public CcmFamily Family { get; }

    /// <summary>Suffix after the type code, already trimmed and upper-cased; empty when the module did not say.</summary>
    public string RevisionSuffix { get; }

    /// <summary>Unit whose window the utility shows.</summary>
    public CcmCodingUnit Current { get; private set; }

    /// <summary>State of one unit; every unit in <see cref="CcmCodingUnits.All"/> has one from construction.</summary>
    public UnitState State(CcmCodingUnit unit) => _states[unit];

    /// <summary>State of <see cref="Current"/>.</summary>
    public UnitState CurrentState => _states[Current];

    /// <summary>Layout of <see cref="Current"/>; <c>null</c> when the family or the revision has no layout.</summary>
    public CcmCodingLayout? CurrentLayout => CurrentState.Layout;

    /// <summary>Width of <see cref="Current"/>'s editor.</summary>
    public int ByteCount => CurrentState.ByteCount;

    /// <summary>The module's own designation, for the reading line under the unit list.</summary>
    public string FamilyText => CcmFamilies.ToCode(Family);

    /// <summary>Description of the family together with its revision suffix.</summary>
    public string RevisionText => CcmRevisions.Describe(Family, RevisionSuffix);

    /// <summary>
    /// Switches the displayed unit. The states are independent, so switching never throws away what was read
    /// or what was edited under another module.
    /// </summary>
    public void SwitchTo(CcmCodingUnit unit) => Current = unit;

    /// <summary>
    /// Doors that the probe answered as present. Until the probe has run, every door module
    /// is offered; after it, the ones that are absent are not.
    /// </summary>
    public void SetIdentifiedDoors(IReadOnlyCollection<CcmCodingUnit> present)
        => _identifiedDoors = present;

    /// <summary>
    /// True when, outside debug mode, the probe has run and this door unit was not among the ones that answered.
    /// </summary>
    public bool IsKnownAbsent(CcmCodingUnit unit)
        => !_debugMode && _identifiedDoors is not null && CcmCodingUnits.IsDoor(unit) && !_identifiedDoors.Contains(unit);

    /// <summary>
    /// A unit can be selected when it is not known to be absent, its window is known, and it either has not
    /// been read yet or answered the last read.
    /// </summary>
    public bool IsSelectable(CcmCodingUnit unit)
    {
        // Absence after the probe wins over everything else; a door that did not answer is never
        // selectable outside debug mode.
        if (IsKnownAbsent(unit))
            return false;

        var state = _states[unit];
        // An unread unit stays selectable so it can be read at all; only a read that came back
        // without an answer closes it.
        return state.Layout is not null && (!state.Probed || state.Present);
    }

    /// <summary>First selectable unit in order, or <c>null</c> when there is none.</summary>
    public CcmCodingUnit? FirstSelectable()
    {
        // The order of CcmCodingUnits.All decides which unit is preferred as the default.
        foreach (var unit in CcmCodingUnits.All)
        {
            if (IsSelectable(unit))
                return unit;
        }

        // Reached when every unit lacks a layout, was read without an answer or is a door the
        // probe found absent.
        return null;
    }

    /// <summary>Entries for the list, with their selectability already decided.</summary>
    public IReadOnlyList<EasyCcmUnitOption> BuildOptions()
    {
        // Capacity is the full unit count; known-absent doors are skipped below, so the list can
        // come out shorter.
        var options = new List<EasyCcmUnitOption>(CcmCodingUnits.All.Count);
        foreach (var unit in CcmCodingUnits.All)
        {
            // Known-absent doors are hidden rather than greyed out, which keeps the list free of
            // modules that cannot be fitted.
            if (IsKnownAbsent(unit))
                continue;

            // In debug mode every listed entry is enabled, even without a layout or after a failed
            // read.
            options.Add(new EasyCcmUnitOption(
                unit,
                UnitDisplayName(unit),
                _debugMode || IsSelectable(unit),
                unit == Current));
        }

        return options;
    }

    /// <summary>Localized module name; the diagnostic address is the fallback.</summary>
    public string UnitName(CcmCodingUnit unit)
        => L(CcmCodingUnits.NameKey(unit), CcmCodingUnits.DiagnosticAddress(unit));

    /// <summary>
    /// Module name extended with why it cannot be used: a missing layout, or the reason a read failed.
    /// </summary>
    public string UnitDisplayName(CcmCodingUnit unit)
    {
        var state = _states[unit];
        var name = UnitName(unit);
        // The missing layout is checked first, because without one Probed and Absence say nothing
        // useful.
        if (state.Layout is null)
            return $"{name} — {NoLayoutText()}";

        // Probed alone is not enough: a unit read before it answered keeps its plain name.
        if (state.Probed && !state.Present)
            return $"{name} — {AbsenceText(state.Absence)}";

        return name;
    }

    /// <summary>The one line shown when a family is blocked with no layout, so the reason is never a blank editor.</summary>
    public string NoLayoutText()
        => Family == CcmFamily.Unknown
            ? L("easyccm.unit.family_unknown", "family unknown")
            : LF("easyccm.unit.layout_unknown", "coding for {0} is not described", RevisionText);

    /// <summary>Why a unit could not be read.</summary>
    public string AbsenceText(CcmUnitAbsenceReason reason) => reason switch
    {
        CcmUnitAbsenceReason.WindowBlank => L("easyccm.unit.absent.blank", "not present"),
        CcmUnitAbsenceReason.TooShort => L("easyccm.unit.absent.short", "short read"),
        _ => L("easyccm.unit.absent.no_answer", "no answer"),
    };

    /// <summary>
    /// Absolute EEPROM addresses that back one byte of the currently shown module.
    /// </summary>
    public int[] CodingAddresses(int byteIndex)
    {
        var layout = CurrentLayout;
        // An out-of-range index or a missing layout gives an empty array, which AddressLine turns
        // into the "unknown" text.
        return layout is { } l && byteIndex >= 0 && byteIndex < l.ByteCount
            ? l.AddressesOf(byteIndex)
            : System.Array.Empty<int>();
    }

    /// <summary>
    /// Address display for the status bar: the absolute addresses, then — when the current
    /// unit has a note — that note on a new line.
    /// </summary>
    public string AddressLine(int byteIndex)
    {
        var addresses = CodingAddresses(byteIndex);
        if (addresses.Length == 0)
            return L("easyccm.addresses.unknown", "Coding addresses: unknown");

        // Addresses print as four hex digits, e.g. 1234 becomes 0x04D2; several addresses are
        // joined with ", ".
        var line = LF(
            "easyccm.addresses.value",
            "Byte {0} in EEPROM: {1}",
            byteIndex,
            string.Join(", ", System.Linq.Enumerable.Select(addresses, a => $"0x{a:X4}")));

        // An empty key means the current unit has no note to show.
        var noteKey = CcmCodingUnits.UnverifiedNoteKey(Current, Family, RevisionSuffix);
        if (noteKey.Length > 0)
        {
            // The empty fallback together with the key comparison filters out both a missing text
            // and a lookup that returns the key itself.
            var note = L(noteKey, "");
            if (note.Length > 0 && !System.StringComparer.OrdinalIgnoreCase.Equals(note, noteKey))
                line += System.Environment.NewLine + note;
        }

        return line;
    }

    /// <summary>
    /// Resource key for one bit of the current unit — the unit's key prefix plus <c>.byte{n}.bit{m}</c>.
    /// The prefix depends on the unit, its family and the revision suffix.
    /// </summary>
    public string BitDescriptionKey(int byteIndex, int bitIndex)
        => $"{CcmCodingUnits.DescriptionKeyPrefix(Current, Family, RevisionSuffix)}.byte{byteIndex}.bit{bitIndex}";

    /// <summary>
    /// Localized caption for one bit of the current unit, or empty when no description exists, which the
    /// lookup signals by returning the key itself.
    /// </summary>
    public string BitDescription(int byteIndex, int bitIndex)
    {
        var key = BitDescriptionKey(byteIndex, bitIndex);
        // T is called here without a fallback, so a missing entry is recognized because the key
        // comes back unchanged.
        var text = Comfort.Core.Localization.LocalizationManager.Instance.T(key);
        if (string.Equals(text, key, System.StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // A resource may hold a literal backslash-n; it becomes a real line break before the
        // result is trimmed.
        return text.Replace("\\n", System.Environment.NewLine).Trim();
    }

    /// <summary>Puts the bytes of a probe or a dump read into one unit and marks them as read.</summary>
    public void ApplyRead(CcmUnitCodingRead result)
    {
        var state = _states[result.Unit];
        // Probed is set even when the read failed, so a failed unit leaves the selectable set and
        // shows its reason.
        state.Probed = true;
        state.Absence = result.Reason;
        state.Mismatches = result.Segment.Mismatches;
        // All four arrays are cleared first, so bytes from an earlier read never survive into a
        // read that returned fewer bytes.
        System.Array.Clear(state.Read, 0, state.Read.Length);
        System.Array.Clear(state.Edited, 0, state.Edited.Length);
        System.Array.Clear(state.HasRead, 0, state.HasRead.Length);
        System.Array.Clear(state.HasEdited, 0, state.HasEdited.Length);
        foreach (var pair in result.Segment.Bytes)
        {
            // Keys outside the window are dropped; a unit without a layout therefore takes no
            // bytes at all.
            if (pair.Key < 0 || pair.Key >= state.Read.Length)
                continue;

            state.Read[pair.Key] = pair.Value;
            // Edited starts as a copy of Read with every read byte marked, so an unchanged write
            // puts the same bytes back.
            state.Edited[pair.Key] = pair.Value;
            state.HasRead[pair.Key] = true;
            state.HasEdited[pair.Key] = true;
        }
    }

    /// <summary>
    /// Puts an externally loaded dump into the current unit as bytes for writing. The mismatches are carried
    /// over; anything that does not belong to this unit's window has no editor and is dropped here.
    /// </summary>
    public void ApplyLoaded(
        IReadOnlyDictionary<int, byte> bytes,
        IReadOnlyList<CcmCodingCopyMismatch> mismatches)
    {
        // A load goes only into the current unit; Read and HasRead stay as they were, so the read
        // bytes remain available for comparison.
        var state = CurrentState;
        state.Mismatches = mismatches;
        // Bytes are merged without clearing, so edited bytes that the load does not cover keep
        // their value and their flag.
        foreach (var pair in bytes)
        {
            if (pair.Key < 0 || pair.Key >= state.Edited.Length)
                continue;

            state.Edited[pair.Key] = pair.Value;
            state.HasEdited[pair.Key] = true;
        }
    }

    /// <summary>
    /// Status line for a finished read: the result of a single unit, or how many door modules answered.
    /// </summary>
    public string DescribeReadOutcome(IReadOnlyList<CcmCodingUnit> units)
    {
        // A single-unit read reports that unit; any other count is treated as the door probe.
        if (units.Count == 1)
        {
            var state = _states[units[0]];
            var name = UnitName(units[0]);
            if (state.Present)
                return LF("easyccm.status.read_unit_ok", "Coding of {0} read.", name);

            // The missing layout is reported ahead of the absence reason, matching
            // UnitDisplayName.
            var cause = state.Layout is null ? NoLayoutText() : AbsenceText(state.Absence);
            return LF("easyccm.status.read_unit_failed", "{0}: {1}.", name, cause);
        }

        // This probe covers only doors that may be fitted; a door the probe already reported absent would
        // only pad both numbers without ever being able to answer.
        var probed = CcmCodingUnits.Doors.Where(u => !IsKnownAbsent(u)).ToList();
        // With no door left to probe, the line reads "0 of 0".
        var found = System.Linq.Enumerable.Count(probed, u => _states[u].Present);
        return LF("easyccm.status.read_all_ok", "Coding read. Door modules that answered: {0} of {1}.", found, probed.Count);
    }

    /// <summary>
    /// File name for a raw coding dump of one unit: its diagnostic address, the dump start and length, and a timestamp.
    /// </summary>
    public static string DumpFileName(CcmCodingUnit unit, CcmCodingLayout layout, System.DateTime now)
        => $"easyccm_{CcmCodingUnits.DiagnosticAddress(unit)}_{layout.Start}_{layout.Length}_{now:yyyyMMdd_HHmmss}.bin";

    /// <summary>
    /// Escaped "\r\n" is replaced before "\n", otherwise the "\n" inside it would be replaced alone
    /// and leave a stray "\r".
    /// </summary>
    private static string L(string key, string? fallback = null)
        => Comfort.Core.Localization.LocalizationManager.Instance.T(key, fallback)
            .Replace("\\r\\n", "\r\n")
            .Replace("\\n", "\n")
            .Replace("\n", System.Environment.NewLine);

    private static string LF(string key, string fallback, params object[] args)
    {
        var text = L(key, fallback);
        try
        {
            // A translation whose placeholders do not fit the arguments throws a FormatException;
            // the unformatted text is shown instead.
            return string.Format(System.Globalization.CultureInfo.CurrentUICulture, text, args);
        }
        catch
        {
            return text;
        }
    }

    /// <summary>
    /// Per-unit working state. Read bytes, edited bytes and dirty flags are separate arrays per unit, so no
    /// module can show, write or destroy another module's window.
    /// </summary>
    public sealed class UnitState
    {
        /// <summary>Unit the state belongs to.</summary>
        public required CcmCodingUnit Unit { get; init; }

        /// <summary>Coding layout; <c>null</c> when the family or the revision has none.</summary>
        public CcmCodingLayout? Layout { get; init; }

        /// <summary>True once a read of this unit has returned, whether or not it answered.</summary>
        public bool Probed { get; set; }

        /// <summary>The unit answered and its bytes are in the editor.</summary>
        public bool Present => Layout is not null && Probed && Absence == CcmUnitAbsenceReason.None;

        /// <summary>Width of the editor; <c>0</c> when there is no layout.</summary>
        public int ByteCount => Layout?.ByteCount ?? 0;

        /// <summary>Bytes as they came off the wire.</summary>
        public byte[] Read { get; init; } = System.Array.Empty<byte>();

        /// <summary>Bytes being edited and eventually written.</summary>
        public byte[] Edited { get; init; } = System.Array.Empty<byte>();

        /// <summary>Which <see cref="Read"/> bytes carry something.</summary>
        public bool[] HasRead { get; init; } = System.Array.Empty<bool>();

        /// <summary>
        /// Which <see cref="Edited"/> bytes should actually be written — filled on every
        /// read and load, so bytes that were never read are not overwritten.
        /// </summary>
        public bool[] HasEdited { get; init; } = System.Array.Empty<bool>();

        /// <summary>Mismatches of the last read or load.</summary>
        public IReadOnlyList<CcmCodingCopyMismatch> Mismatches { get; set; } = System.Array.Empty<CcmCodingCopyMismatch>();

        /// <summary>Why the unit could not be read; <see cref="CcmUnitAbsenceReason.None"/> when it answered.</summary>
        public CcmUnitAbsenceReason Absence { get; set; } = CcmUnitAbsenceReason.ReadFailed;
    }
}
