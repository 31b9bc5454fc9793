// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
// The simulated modules it answers from, and their file format, are described in Simulation/SimulatedModule.cs.
namespace BitFab.KW1281Test;

public static class Kw1281Options
{
    public static bool FastEepromRead { get; set; }
    public static string? RossTechLibraryPath { get; set; }
    public static bool UseThirdPartyDrivers { get; set; }
}
