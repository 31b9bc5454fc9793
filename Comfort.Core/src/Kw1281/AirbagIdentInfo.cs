/*
 * Carries airbag controller identification: the dump kind, its size and length argument, and
 * optional version details.
 */
namespace Comfort.Core.Kw1281;

public sealed record AirbagIdentInfo(
    AirbagDumpKind Kind,
    int DumpSizeBytes,
    string DumpLengthArgument,
    string EcuDisplayLine,
    string? PartNumber = null,
    string? Index = null,
    string? SystemDesignation = null,
    string? CrashSensorVersion = null,
    string? SoftwareVersion = null);
