namespace Comfort.Core.Cluster;

/// <summary>
/// Rpm and Steps are paired arrays.
/// </summary>
public sealed record ClusterRpmCurve(int[] Rpm, int[] Steps);
public sealed record ClusterCoolantSettings(int? FromC, int? ToC, bool? IsLinear);
public sealed record ClusterSpeedCurve(double[] Speed, int[] Steps);
public sealed record ClusterFuelSettings(double? ShiftLiters, double? WarningLiters);
