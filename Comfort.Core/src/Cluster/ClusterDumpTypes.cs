namespace Comfort.Core.Cluster;

/// <summary>Returned by `F1 11` — part number, VIN, KM status, coding string.</summary>
/// <param name="PartNumber">P/N </param>
/// <param name="PartNumberFromScan">True when P/N comes from session DID scan, false when `F1 87` spare slot is empty.</param>
/// <param name="Vin">A17-1000 VIN on the label/HEX path (PaketD only).</param>
/// <param name="DonorVin">M59 donor VIN at HEX (0x3429) — NOT from F1 9E livelist.</param>
/// <param name="ImmoVariant">Immo variant from the EEPROM CHK check-sum words. Null when not decoded.</param>
/// <param name="Coding">97* ASCII coding suffix (18 chars after first space).</param>
/// <param name="MfdLanguage">HEX HMI language (0x8C98) when read; null if skipped/error.</param>
/// <param name="DaysSinceService">0614 (bytes 3–4, big-endian) — days since last service reset.</param>
/// <param name="MileageSinceServiceKm">0616 (bytes 3–4, big-endian) — km driven since last service reset.</param>
/// <remarks>Units: KM=True when rest == 0611080000030000. Bytes 13+ are static bench template.</remarks>
public sealed record ClusterDumpIdent(
    string? PartNumber,
    bool PartNumberFromScan,
    string? Vin,
    string? DonorVin,
    int? ImmoVariant,
    string? Coding,
    byte? MfdLanguage,
    int? DaysSinceService,
    int? MileageSinceServiceKm);

/// <summary>F1 88 clock illumination brightness ( 0–100).</summary>
public sealed record ClusterIlluminationBrightness(
    int? Needles,
    int? Scales,
    int? Displays);

/// <summary>F1 86 service interval (0615, 0611×2, 0614).</summary>
public sealed record ClusterServiceInterval(
    int? MinKm,
    int? MaxKm,
    int? Days,
    int? WarningKm);
