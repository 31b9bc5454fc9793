/*
 * Outcome of applying a mirror patch, and the step in progress.
 */
namespace Comfort.Core.Patches
{
    public enum MirrorApplyState
    {
        Applied,
        VerifyFailed,
        EnableFailed
    }

    public enum MirrorApplyStep
    {
        Disabling,
        Writing,
        Verifying,
        Enabling
    }
}
