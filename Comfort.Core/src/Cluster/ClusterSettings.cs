namespace Comfort.Core.Cluster;

/// <summary>Sound warning settings.</summary>
public sealed record ClusterWarningSounds(
    bool? SpeedWarning,
    bool? ForgottenLight,
    double? VolumeBeepPercent,
    int? FrequencyBeep,
    double? VolumeChimePercent,
    int? FrequencyChime);

/// <summary>MFD behaviour settings.</summary>
public sealed record ClusterMfdSettings(
    bool? FrostWarningActive,
    int? FrostWarningTempC,
    bool? DistanceToEmpty,
    bool? WelcomeMessage,
    bool? FuelConsumptionAtStandstill,
    bool? MdaBrightnessActive,
    int? MdaBrightnessPercent);

/// <summary>Feature switches that enable or disable cluster functions.</summary>
public sealed record ClusterModifications(
    bool? GlowPlugLight,
    bool? WheelSpeedSignal,
    bool? GearDisplayInMfa,
    bool? BrakePedalInFis,
    bool? OutsideTempViaCan,
    bool? NaviViaCan,
    bool? DoorStatusViaCan);

/// <summary>
/// Single-byte coding values.  Every field is nullable.
/// </summary>
public sealed record ClusterCoding(
    byte? ExtraOptions,
    byte? CountryVariant,
    byte? ImpulseSelector,
    byte? ServiceInterval);
