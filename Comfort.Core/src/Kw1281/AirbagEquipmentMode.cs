namespace Comfort.Core.Kw1281;

/// <summary>
/// Where the airbag equipment editor takes its values from: the raw equipment block of the dump,
/// the coding presets, or nowhere.
/// </summary>
public enum AirbagEquipmentMode
{
    RawBlock,
    CodingPresets,
    NotFound
}
