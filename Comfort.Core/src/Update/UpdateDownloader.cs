using System.IO;
using System.Net.Http;

namespace Comfort.Core.Update;

public static class UpdateDownloader
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Uses the last path segment of the URL and ignores the query. A URL ending in a slash, or a
    /// relative or invalid URL, gives the fallback.
    /// </summary>
    public static string ResolveFileName(string url, string fallback)
    {
        try
        {
            var name = Path.GetFileName(new Uri(url).LocalPath);
            return string.IsNullOrWhiteSpace(name) ? fallback : name;
        }
        catch (UriFormatException)
        {
            return fallback;
        }
    }

    /// <param name="progress">0..100 (только если сервер отдал Content-Length)</param>
    public static async Task<string> DownloadAsync(
        string url,
        string targetDirectory,
        string fallbackFileName,
        Action<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(targetDirectory);
        var fileName = ResolveFileName(url, fallbackFileName);
        var path = Path.Combine(targetDirectory, fileName);

        // ResponseHeadersRead streams the body instead of buffering it, so progress can be
        // reported while reading.
        using var response = await Http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // -1 marks an unknown length. Progress is reported only for a positive length; for
        // example, 40960 of 81920 bytes gives 50.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // Overwrites an existing file of the same name. After a failure or cancellation, a partial
        // file remains.
        await using var destination = File.Create(path);

        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            if (totalBytes > 0)
                progress?.Invoke(received * 100.0 / totalBytes);
        }

        return path;
    }

    /// <summary>
    /// Копирует Comfort.Updater.* во временный каталог (TEMP\ComfortUpdater\&lt;guid&gt;)
    /// и возвращает путь к скопированному .exe для запуска.
    ///
    /// Делается это, чтобы пакет обновления мог распаковать свежий
    /// Comfort.Updater.exe поверх файлов в целевом каталоге: иначе перезапись
    /// самой запущенной копии апдейтера упала бы из-за lock'а.
    /// Если файлов апдейтера нет или возникла любая ошибка, возвращает
    /// null — тогда вызывающий код может запустить Comfort.Updater.exe
    /// прямо из целевого каталога.
    /// </summary>
    public static string? StageUpdaterCopy(string targetDir)
    {
        try
        {
            var stagingRoot = Path.Combine(Path.GetTempPath(), "ComfortUpdater");
            Directory.CreateDirectory(stagingRoot);
            // Pruning runs before the new folder is created, so each call clears folders older
            // than six hours.
            PruneOldStagingFolders(stagingRoot);

            // Matches the .exe together with its .dll and .json companions, which are copied
            // together so the staged exe can run.
            var sourceFiles = Directory.GetFiles(targetDir, "Comfort.Updater.*");
            if (sourceFiles.Length == 0) return null;

            var stagingDir = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDir);

            string? stagedExe = null;
            foreach (var sourceFile in sourceFiles)
            {
                var destination = Path.Combine(stagingDir, Path.GetFileName(sourceFile));
                File.Copy(sourceFile, destination, overwrite: true);
                // If several .exe files match, the last one copied wins; null is returned when
                // there is none.
                if (string.Equals(Path.GetExtension(destination), ".exe", StringComparison.OrdinalIgnoreCase))
                    stagedExe = destination;
            }

            return stagedExe;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Чистка старых подпапок staging-области. Любые ошибки удаления
    /// проглатываются. 6 часов — больше любого разумного окна, в которое
    /// апдейтер мог бы ещё держать свою копию запущенной.
    /// </summary>
    public static void PruneOldStagingFolders(string stagingRoot)
    {
        try
        {
            var threshold = DateTime.UtcNow.AddHours(-6);
            foreach (var folder in Directory.GetDirectories(stagingRoot))
            {
                try
                {
                    if (Directory.GetCreationTimeUtc(folder) < threshold)
                        Directory.Delete(folder, recursive: true);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    public static string BuildUpdaterArguments(
        int processId,
        string payloadKind,
        string payloadPath,
        string targetDir,
        string? launchExe = null,
        bool auto = false)
    {
        var args = $"--wait-pid {processId} --{payloadKind} \"{payloadPath}\" --target \"{targetDir}\"";
        if (!string.IsNullOrWhiteSpace(launchExe))
            args += " --launch \"" + launchExe + "\"";
        if (auto)
            args += " --auto";
        return args;
    }
}
