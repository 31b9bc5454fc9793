namespace Comfort.Core.Kw1281;

/// <summary>
/// The units whose coding the CCM holds: its own block and the four door controllers.
/// </summary>
public enum CcmCodingUnit
{
    Comfort,
    DoorFrontLeft,
    DoorFrontRight,
    DoorRearLeft,
    DoorRearRight
}

/// <summary>
/// Why a unit's coding could not be read; None when it answered.
/// </summary>
public enum CcmUnitAbsenceReason
{
    None,
    ReadFailed,
    TooShort,
    WindowBlank
}
