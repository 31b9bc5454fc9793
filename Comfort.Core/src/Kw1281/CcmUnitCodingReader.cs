// EasyEccm - Standalone KW1281 comfort tool
using System;
using System.Collections.Generic;

namespace Comfort.Core.Kw1281;

/// <summary>
/// One unit's interpretation of the raw coding bytes the ECU returned: either
/// plainly absent, or the layout applied to whatever was actually read.
/// </summary>
/// <remarks>
/// <para>Three reasons a unit counts as absent, checked in this order:</para>
/// <list type="bullet">
///   <item>the read itself failed (<see cref="CcmUnitAbsenceReason.ReadFailed"/>);</item>
///   <item>the data is shorter than the layout needs
///         (<see cref="CcmUnitAbsenceReason.TooShort"/>);</item>
///   <item>a door's data looks unreadable
///         (<see cref="CcmUnitAbsenceReason.WindowBlank"/>). Only doors get
///         this check.</item>
/// </list>
/// </remarks>
public static class CcmUnitCodingReader
{
    /// <summary><paramref name="family"/> is only used for the <c>ccm</c> unit's
    /// own label, see <see cref="Label"/>.</summary>
    public static CcmUnitCodingRead Interpret(
        CcmCodingUnit unit,
        CcmCodingLayout layout,
        byte[]? raw,
        CcmFamily family = CcmFamily.Unknown)
    {
        // The checks run in this order, so a null read reports ReadFailed before the length is
        // considered.
        if (raw is null)
        {
            return Absent(unit, CcmUnitAbsenceReason.ReadFailed);
        }

        // Extra bytes beyond the layout length are accepted. Only a shortfall makes the unit
        // absent.
        if (raw.Length < layout.Length)
        {
            return Absent(unit, CcmUnitAbsenceReason.TooShort);
        }

        // The unreadable check applies to doors only. Other units with the same bytes still get
        // decoded.
        if (CcmCodingUnits.IsDoor(unit) && Comfort.Core.Patches.PatchHelper.LooksUnreadable(raw))
        {
            return Absent(unit, CcmUnitAbsenceReason.WindowBlank);
        }

        return new(unit, CcmUnitAbsenceReason.None, CcmCodingSegmentReader.Read(raw, layout, Label(unit, family)));
    }

    /// <summary>
    /// The per-unit label shown for this unit's coding: <c>door</c> with the
    /// door's diagnostic address, or the CCM family's code.
    /// </summary>
    public static string Label(CcmCodingUnit unit, CcmFamily family = CcmFamily.Unknown) =>
        CcmCodingUnits.IsDoor(unit)
            ? $"door {CcmCodingUnits.DiagnosticAddress(unit)}"
            : CcmFamilies.ToCode(family);

    /// <summary>
    /// Absent units carry an empty segment rather than null, so callers can read Segment without
    /// checking Present first.
    /// </summary>
    private static CcmUnitCodingRead Absent(CcmCodingUnit unit, CcmUnitAbsenceReason reason) =>
        new(unit, reason, new(new Dictionary<int, byte>(), Array.Empty<CcmCodingCopyMismatch>(), Array.Empty<string>()));
}
