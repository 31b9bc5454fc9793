// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
namespace BitFab.KW1281Test.Ccm;

public sealed record CcmReadRange(int Address, int Length);

public sealed record CcmDumpProgress(bool IsMapped, int CompletedBytes, int TotalBytes);

public sealed class CcmRefusedException : Exception
{
    public CcmRefusedException(string message) : base(message) { }
}

public sealed class CcmDumpPlan
{
    public static IReadOnlyList<(int Address, string Controller)> DoorWindows { get; } =
        [(0x2000, "42"), (0x3000, "52"), (0x4000, "62"), (0x5000, "72")];

    /// <summary>Bytes of each mapped window (the CCM's at 0x1000 and the doors').</summary>
    public const int WindowLength = 512;

    /// <summary>The CCM's window, read first in a mapped read.</summary>
    public const int CcmWindow = 0x1000;

    /// <summary>The full image a mapped read fills: 0x0000..0x51FF.</summary>
    public const int MappedFileLength = 20992;

    public int StartAddress { get; init; }
    public int FileLength { get; init; }
    public int BytesToRead { get; init; }
    public bool IsMapped { get; init; }
    public string? FastReadSkippedReason { get; init; }
    public IReadOnlyList<(int Address, string Controller)> SkippedDoorWindows { get; init; } = [];

    public static string? DoorControllerForAddress(int address)
        => DoorWindows.Where(d => address >= d.Address && address < d.Address + WindowLength)
            .Select(d => d.Controller).FirstOrDefault();
}

public sealed class CcmDumpResult
{
    public byte[] Bytes { get; init; } = [];
    public CcmDumpPlan Plan { get; init; } = new();
    public TimeSpan Elapsed { get; init; }
    public IReadOnlyList<CcmReadRange> RefusedRanges { get; init; } = [];
    public bool IsComplete => RefusedRanges.Count == 0;
    public string DiagnosticLog { get; init; } = "";
    public string EcuInfo { get; init; } = "";
}
