/*
 * Resolves folder paths. Resource folders are looked up beside the executable first, then in a
 * sibling Resources folder. User data goes in the base directory on Windows and in a kw1281-ui
 * folder under roaming application data elsewhere.
 */
using System.IO;

namespace Comfort.Core;

public static class AppDataPaths
{
    public static string Resolve(string folderName)
    {
        var baseDir = AppContext.BaseDirectory;
        var local = Path.Combine(baseDir, folderName);
        if (Directory.Exists(local))
            return local;

        // With base directory /app/bin and folder Lang, this checks /app/Resources/Lang; if that
        // is also missing, the local path is returned even though it does not exist.
        var parent = Path.GetFullPath(Path.Combine(baseDir, "..", "Resources", folderName));
        return Directory.Exists(parent) ? parent : local;
    }

    public static string Lang => Resolve("Lang");
    public static string Fault => Resolve("fault");
    public static string GroupDefs => Resolve("groupdefs");

    public static string UserDataRoot =>
        OperatingSystem.IsWindows()
            ? AppContext.BaseDirectory
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "kw1281-ui");

    public static string UserData(string folderName) =>
        Path.Combine(UserDataRoot, folderName);
}
