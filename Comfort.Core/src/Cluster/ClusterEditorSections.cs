namespace Comfort.Core.Cluster;

/// <summary>
/// Visibility of named editor elements: a section hides its whole frame, an item one control.
/// </summary>
public sealed record ClusterEditorVisibilityMap(
    IReadOnlyList<(string Name, bool Visible)> Sections,
    IReadOnlyList<(string Name, bool Visible)> Items);

/// <summary>
/// Which cluster editor sections and items apply to a dump. The rules are the ones the readers
/// and encoders use: with an unknown layout everything applies, otherwise the MFA and full-FIS
/// parts follow the cluster's capabilities.
/// </summary>
public static class ClusterEditorSections
{
    public static ClusterEditorVisibilityMap Evaluate(ClusterDumpReader dump, string? romId)
    {
        bool mfa = dump.Layout is null || ClusterCapabilities.HasMfa(dump);
        bool fis = dump.Layout is null || ClusterCapabilities.HasFullFis(dump);
        // The speed signal bit exists only on the VWK 501 layout of the A4 platform.
        bool speedSignal = dump.Layout is null
            || ReferenceEquals(dump.Layout, ClusterEepromLayout.Vwk501) && ClusterCodingProfile.Platform(dump) == "A4";
        return new ClusterEditorVisibilityMap(
            [
                ("SpeedSignalTitle", speedSignal),
                ("AutoTransmissionTitle", mfa || fis),
                ("VehicleIconTitle", ClusterVersionTable.VehicleIconOffset(romId) is not null),
            ],
            [
                ("DistanceToEmptyCheck", mfa),
                ("DistanceToEmptyNote", mfa),
                ("GearDisplayCheck", mfa),
                ("WelcomeMessageFeatureCheck", fis),
                ("WelcomeMessageFeatureNote", fis),
                ("BrakePedalFisCheck", fis),
            ]);
    }
}
