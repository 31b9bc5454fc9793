// EasyEccm - Standalone KW1281 comfort tool
namespace Comfort.Core.Kw1281;

/// <summary>
/// The recorded comfort coding of one CCM revision: the layout to use, the
/// prefix of its description keys, and whether it has been verified.
/// </summary>
public sealed record RevisionComfortCoding(CcmCodingLayout Layout, string DescriptionKeyPrefix, bool IsVerified);
