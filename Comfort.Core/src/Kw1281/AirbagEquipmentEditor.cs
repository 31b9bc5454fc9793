/*
 * Immutable snapshot that AirbagPresenter.BuildEquipmentEditor fills; its Mode tells which preset
 * lists and raw byte fields carry values.
 */
namespace Comfort.Core.Kw1281;

public sealed record AirbagEquipmentEditor(
    AirbagEquipmentMode Mode,
    IReadOnlyList<AirbagCodingPreset> CodingPresets,
    AirbagCodingPreset? SelectedCodingPreset,
    IReadOnlyList<AirbagEquipmentPreset> EquipmentPresets,
    AirbagEquipmentPreset? SelectedEquipmentPreset,
    byte? Byte0,
    byte? Byte1,
    byte? Byte2,
    string Description);
