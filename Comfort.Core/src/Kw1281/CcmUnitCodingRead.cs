// EasyEccm - Standalone KW1281 comfort tool
namespace Comfort.Core.Kw1281;

/// <summary>
/// One unit's coding as interpreted: why it is absent, if it is, and the
/// decoded segment.
/// </summary>
public sealed record CcmUnitCodingRead(CcmCodingUnit Unit, CcmUnitAbsenceReason Reason, CcmCodingSegment Segment)
{
    /// <summary>
    /// Absent whenever any reason other than None was recorded.
    /// </summary>
    public bool Present => Reason == CcmUnitAbsenceReason.None;
}
