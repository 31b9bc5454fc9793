namespace Comfort.Core.Kw1281;

/// <summary>
/// The individually addressed coding units – the vehicle's comfort system and the four
/// door modules – with their coding layouts per CCM family.
/// </summary>
public static class CcmCodingUnits
{
    // ------ comfort-system layouts per CCM family ---------------------------

    /// <summary>
    /// Comfort system on CCM 1C0: 8 bytes from 0x1100, byte stride 3, three copies
    /// at copy stride 1.
    /// </summary>
    public static readonly CcmCodingLayout Comfort1C0 = new(0x1100, 8, 3, 3, 1);

    /// <summary>
    /// Comfort system on CCM 1J0: 6 bytes from 0x10B8 with copies 0x10B8/0x10BE/0x10C4,
    /// byte stride 1, copy stride 6.
    /// </summary>
    public static readonly CcmCodingLayout Comfort1J0 = new(0x10B8, 6, 3, 1, 6);

    /// <summary>
    /// Comfort system on CCM 1J0 revision J: 5 bytes from 0x10BB, byte stride 1,
    /// three copies at copy stride 5.
    /// </summary>
    public static readonly CcmCodingLayout Comfort1J0RevJ = new(0x10BB, 5, 3, 1, 5);

    // ------ the four door access modules -----------------------------------

    /// <summary>Door coding: 10 bytes at window+0x1F in a module's own window, three copies
    /// 45 bytes apart.</summary>
    public const int DoorCodingByteCount = 10;
    /// <summary>
    /// With copy stride 45 the three copies start at window+0x1F, +0x4C and +0x79, so the last byte
    /// read is window+0x82.
    /// </summary>
    public const int DoorCodingOffset = 0x1F;
    public const int DoorCopyStride = 45;

    /// <summary>
    /// Door module on CCM 1J0: one byte at window+0x1B4.
    /// </summary>
    public const int DoorCodingOffset1J0 = 0x1B4;

    /// <summary>
    /// Every value other than Comfort counts as a door, so a newly added unit would be treated as a
    /// door here.
    /// </summary>
    public static bool IsDoor(CcmCodingUnit unit) => unit != CcmCodingUnit.Comfort;

    /// <summary>The 0x1000-block window holding a door module, by door.</summary>
    public static int DoorWindow(CcmCodingUnit unit) => unit switch
    {
        CcmCodingUnit.DoorFrontLeft => 0x2000,
        CcmCodingUnit.DoorFrontRight => 0x3000,
        CcmCodingUnit.DoorRearLeft => 0x4000,
        CcmCodingUnit.DoorRearRight => 0x5000,
        _ => 0
    };

    /// <summary>The diagnostic controller address of a unit; the comfort system is 46.</summary>
    public static string DiagnosticAddress(CcmCodingUnit unit) => unit switch
    {
        CcmCodingUnit.DoorFrontLeft => "42",
        CcmCodingUnit.DoorFrontRight => "52",
        CcmCodingUnit.DoorRearLeft => "62",
        CcmCodingUnit.DoorRearRight => "72",
        _ => "46"
    };

    /// <summary>The text key naming a unit's controller.</summary>
    public static string NameKey(CcmCodingUnit unit) =>
        "readByAddress.controller" + DiagnosticAddress(unit);

    /// <summary>Resolves a responding controller address back to a coding unit.</summary>
    public static CcmCodingUnit? FromDiagnosticAddress(string address)
    {
        // All includes Comfort, so "46" resolves to the comfort system, not only to doors.
        // Matching trims the input and ignores case.
        foreach (var door in All)
        {
            // A null address trims to null and never equals a code, so the result is null.
            if (string.Equals(DiagnosticAddress(door), address?.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                return door;
        }
        // Unrecognised addresses yield null rather than a default unit.
        return null;
    }

    // ------ layout per (unit, family) ---------------------------------------

    /// <summary>The coding layout of a unit under a CCM family – null for an unknown
    /// family.</summary>
    public static CcmCodingLayout? Layout(CcmCodingUnit unit, CcmFamily family) =>
        IsDoor(unit)
            ? family switch
            {
                CcmFamily.CCM_1C0 => new CcmCodingLayout(
                    DoorWindow(unit) + DoorCodingOffset, DoorCodingByteCount, 3, 1, DoorCopyStride),
                CcmFamily.CCM_1J0 => new CcmCodingLayout(
                    DoorWindow(unit) + DoorCodingOffset1J0, 1, 1, 1, 1),
                _ => null
            }
            : family switch
            {
                CcmFamily.CCM_1C0 => Comfort1C0,
                CcmFamily.CCM_1J0 => Comfort1J0,
                _ => null
            };

    /// <summary>
    /// A family code that does not parse gives Unknown, so the result is null rather than an
    /// exception.
    /// </summary>
    public static CcmCodingLayout? Layout(CcmCodingUnit unit, string family)
        => Layout(unit, CcmFamilies.Parse(family));

    /// <summary>Layout for a unit/family, preferring a revision's own comfort coding layout
    /// when one exists and the unit is a comfort system; door units are unchanged.</summary>
    public static CcmCodingLayout? Layout(CcmCodingUnit unit, CcmFamily family, string? revisionSuffix)
        => (!IsDoor(unit) && CcmRevisions.OwnComfortCoding(family, revisionSuffix) is { } rev)
            ? rev.Layout
            : Layout(unit, family);

    // ------ operating-mode labels -------------------------------------------

    /// <summary>Key prefix for a unit/family's description texts: the door block (1J0 has
    /// its own), or the comfort system's 1C0/1J0/unknown block.</summary>
    public static string DescriptionKeyPrefix(CcmCodingUnit unit, CcmFamily family) =>
        IsDoor(unit)
            ? (family == CcmFamily.CCM_1J0 ? "easyccm.desc.door1j0" : "easyccm.desc.door")
            : family switch
            {
                CcmFamily.CCM_1C0 => "easyccm.desc.1c0",
                CcmFamily.CCM_1J0 => "easyccm.desc.1j0",
                _ => "easyccm.desc.unk"
            };

    /// <summary>As <see cref="DescriptionKeyPrefix(CcmCodingUnit,CcmFamily)"/>, additionally
    /// preferring a <see cref="RevisionComfortCoding"/> prefix for a comfort system on a
    /// family/revision that has one.</summary>
    public static string DescriptionKeyPrefix(CcmCodingUnit unit, CcmFamily family, string? revisionSuffix)
        => (!IsDoor(unit) && CcmRevisions.OwnComfortCoding(family, revisionSuffix) is { } rev)
            ? rev.DescriptionKeyPrefix
            : DescriptionKeyPrefix(unit, family);

    /// <summary>Key suffixed with <c>.unverified</c>, or <see cref="string.Empty"/> if the
    /// description is verified. Door coding is always unverified; a comfort system only on a
    /// revision whose own coding is not verified.</summary>
    public static string UnverifiedNoteKey(CcmCodingUnit unit, CcmFamily family, string? revisionSuffix)
        => IsDoor(unit)
            ? "easyccm.desc.door.unverified"
            : CcmRevisions.OwnComfortCoding(family, revisionSuffix) is { } rev && !rev.IsVerified
                ? rev.DescriptionKeyPrefix + ".unverified"
                : string.Empty;

    /// <summary>All scannable units, comfort system first.</summary>
    public static IReadOnlyList<CcmCodingUnit> All { get; } =
    [
        CcmCodingUnit.Comfort,
        CcmCodingUnit.DoorFrontLeft,
        CcmCodingUnit.DoorFrontRight,
        CcmCodingUnit.DoorRearLeft,
        CcmCodingUnit.DoorRearRight
    ];

    /// <summary>Just the four door units, in driver-side order.</summary>
    public static IReadOnlyList<CcmCodingUnit> Doors { get; } =
    [
        CcmCodingUnit.DoorFrontLeft,
        CcmCodingUnit.DoorFrontRight,
        CcmCodingUnit.DoorRearLeft,
        CcmCodingUnit.DoorRearRight
    ];
}
