/*
 * Holds the parsed identification of a comfort module, including its detected family.
 */
namespace Comfort.Core.Kw1281;

public sealed record ComfortIdent(
    string PartNo,
    string AddrOrType,
    string Component,
    string Variant,
    string Revision,
    string RawLine,
    string Coding,
    string WorkshopCode,
    IReadOnlyList<string> IdentLines,
    CcmFamily Family)
{
    /// <summary>
    /// An ident counts as present only when a part number was parsed.
    /// </summary>
    public bool HasIdent => !string.IsNullOrWhiteSpace(PartNo);

    public string FamilyText => Family switch
    {
        CcmFamily.CCM_1C0 => "1C0",
        CcmFamily.CCM_1J0 => "1J0",
        _ => "",
    };

    /// <summary>
    /// All-blank placeholder with family Unknown, for use when nothing was read.
    /// </summary>
    public static readonly ComfortIdent Empty = new(
        "", "", "", "", "", "", "", "", Array.Empty<string>(), CcmFamily.Unknown);
}
