/*
 * Downloads an update installer in the background, keeps its progress in static state, and hands
 * installation to a staged updater process. StartDownloadInBackground runs DownloadAsync on the
 * thread pool, which stores the installer path, sets IsReadyToInstall and raises events on the WPF
 * dispatcher. Afterwards ApplyUpdateAndRestart starts the updater with this process's id and shuts
 * the application down. Alternatively, DeferInstallOnExit marks the install so
 * LaunchUpdaterForDeferredExit starts it at exit. _updaterLaunched keeps the two launch paths from
 * both starting an updater.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace Comfort.Core.Update
{
    public static class UpdateManager
    {
        public static UpdateInfo? AvailableUpdate { get; private set; }
        public static bool IsReadyToInstall { get; private set; }
        public static string? DownloadedInstallerPath { get; private set; }
        public static bool IsDownloading { get; private set; }
        public static double DownloadProgress { get; private set; }

        // Флаг: установку нужно отложить до выхода из программы
        public static bool DeferredInstall { get; private set; }

        public static event Action<double>? ProgressChanged;
        public static event Action? DownloadCompleted;
        public static event Action<string>? DownloadFailed;

        private static readonly HttpClient _http = new HttpClient();
        private static bool _updaterLaunched = false;

        public static void SetAvailableUpdate(UpdateInfo info) => AvailableUpdate = info;

        public static void StartDownloadInBackground(UpdateInfo info)
        {
            // Returns without work while a download is in progress or once an installer is already
            // ready.
            if (IsDownloading || IsReadyToInstall) return;
            // Fire-and-forget is acceptable because DownloadAsync catches its own exceptions and
            // reports them through DownloadFailed.
            _ = System.Threading.Tasks.Task.Run(() => DownloadAsync(info));
        }

        public static void ApplyUpdateAndRestart(bool isAuto = false)
        {
            if (!IsReadyToInstall || DownloadedInstallerPath == null) return;

            // The application folder, without a trailing separator, is the install target handed
            // to the updater.
            var targetDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // The updater runs from a staged copy. When staging returns null, the failure goes out
            // through DownloadFailed and nothing is launched.
            var updaterSrc = StageUpdaterCopy(targetDir);
            if (updaterSrc == null)
            {
                DownloadFailed?.Invoke("Не удалось подготовить Comfort.Updater.exe.");
                return;
            }

            // The updater receives this process's id, the installer mode, the installer path, the
            // target folder and the executable to restart.
            var pid = Process.GetCurrentProcess().Id;
            var args = UpdateDownloader.BuildUpdaterArguments(pid, "installer", DownloadedInstallerPath, targetDir, "Comfort.exe", isAuto);

            // In auto mode the updater starts hidden without the shell. Otherwise it starts
            // through the shell with a normal window.
            var si = new ProcessStartInfo(updaterSrc)
            {
                Arguments = args,
                UseShellExecute = !isAuto,
                CreateNoWindow = isAuto,
                WindowStyle = isAuto ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };

            // Set before starting so that LaunchUpdaterForDeferredExit, if called during the
            // shutdown that follows, does not launch a second updater.
            _updaterLaunched = true;
            Process.Start(si);
            Application.Current.Shutdown();
        }

        public static void DeferInstallOnExit() => DeferredInstall = true;

        public static void LaunchUpdaterForDeferredExit()
        {
            // Runs only when a deferred install was requested, an installer is ready and no
            // updater has been started yet.
            if (_updaterLaunched || !IsReadyToInstall || !DeferredInstall) return;
            if (DownloadedInstallerPath == null) return;
            var targetDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            var updaterSrc = StageUpdaterCopy(targetDir);
            if (updaterSrc == null) return;
            var pid = Process.GetCurrentProcess().Id;
            _updaterLaunched = true;
            // Always hidden and in auto mode with no executable name, unlike
            // ApplyUpdateAndRestart. The application is not shut down here.
            Process.Start(new ProcessStartInfo(updaterSrc)
            {
                Arguments = UpdateDownloader.BuildUpdaterArguments(pid, "installer", DownloadedInstallerPath, targetDir, null, true),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        private static string? StageUpdaterCopy(string targetDir) =>
            UpdateDownloader.StageUpdaterCopy(targetDir);

        private static async System.Threading.Tasks.Task DownloadAsync(UpdateInfo info)
        {
            IsDownloading = true;
            DownloadProgress = 0;
            RaiseProgress(0);

            try
            {
                // The installer is saved as update.exe in a ComfortUpdate folder under the user's
                // temp directory.
                var tempDir = Path.Combine(Path.GetTempPath(), "ComfortUpdate");

                // The callback records each percentage and forwards it to the UI.
                // CancellationToken.None means the download cannot be cancelled.
                DownloadedInstallerPath = await UpdateDownloader.DownloadAsync(
                    info.Url,
                    tempDir,
                    "update.exe",
                    pct => { DownloadProgress = pct; RaiseProgress(pct); },
                    CancellationToken.None).ConfigureAwait(false);

                // Progress is forced to 100 after success, whatever the last reported value was.
                IsReadyToInstall = true;
                DownloadProgress = 100;
                RaiseProgress(100);
                Application.Current.Dispatcher.Invoke(() => DownloadCompleted?.Invoke());
            }
            catch (Exception ex)
            {
                // On failure IsReadyToInstall stays false, so a later StartDownloadInBackground
                // call can try again.
                Application.Current.Dispatcher.Invoke(() => DownloadFailed?.Invoke(ex.Message));
            }
            finally
            {
                // Cleared after both success and failure.
                IsDownloading = false;
            }
        }

        private static void RaiseProgress(double pct)
        {
            try
            {
                // Dispatcher.Invoke blocks the downloading thread until the handlers return.
                Application.Current.Dispatcher.Invoke(() => ProgressChanged?.Invoke(pct));
            }
            catch
            {
                // Dispatcher может быть недоступен на раннем этапе старта.
            }
        }
    }
}
