/*
 * Needlesweep modes. Unknown comes first, so it is the default value.
 */
namespace Comfort.Modules.Cluster.Windows;

// Состояния режима Needlesweep.
public enum NeedlesweepState
{
    Unknown,
    Off,
    Standard,
    LedStaging,
    Fullsweep,
}
