// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
// There is no USB here: no cable is ever found.
namespace BitFab.KW1281Test.Interface;

public enum UsbCableDriver { NotFound, None, WinUsb, RossTech }

public sealed record UsbCableInfo(UsbCableDriver Driver, string Service);

public static class UsbCableLocator
{
    public static IReadOnlyList<int> RossTechProductIds { get; } = [0xFA24, 0xFA44, 0xFA46];

    public static UsbCableInfo FindRossTechCable(string serial) => new(UsbCableDriver.NotFound, "");

    public static bool IsRossTechLibraryAvailable()
        => !string.IsNullOrWhiteSpace(Kw1281Options.RossTechLibraryPath) && File.Exists(Kw1281Options.RossTechLibraryPath);
}
