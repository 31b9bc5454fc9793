/*
 * Status and dump-format labels for classifying airbag crash data.
 */
namespace Comfort.Core.Kw1281
{
    public enum AirbagCrashDataStatus
    {
        Unknown,
        NoCrashData,
        CrashDataStored
    }

    public enum AirbagDumpKind
    {
        Unknown,
        VW51,
        VW61
    }
}
