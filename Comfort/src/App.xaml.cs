/*
 * Starts the WPF application. It hooks crash logging and lifecycle tracing, loads settings, runs
 * the license check and sets the UI language. It then either shows the startup mode picker or
 * opens the shell's main window. ShutdownMode stays OnExplicitShutdown while modal dialogs run and
 * becomes OnMainWindowClose only after the chosen window is MainWindow, so closing a dialog does
 * not end the process. SwitchMode reuses the picker and CreateModeWindow to replace the current
 * mode window at runtime. Exceptions from the dispatcher, the AppDomain and unobserved tasks are
 * appended to crash.log beside the executable.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Comfort.Core.Diagnostics;
using Comfort.Core.Licensing;
using Comfort.Core.Localization;
using Comfort.Core.Settings;
using Comfort.Core.Update;
using Comfort.Core;
using Comfort.Modules.Airbag.Windows;
using Comfort.Modules.Cluster.Windows;
using Comfort.Shell;
using Comfort.UI;
using Comfort.Windows;

namespace Comfort
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Directory of language files, passed to LocalizationManager together with the selected
        /// language code.
        /// </summary>
        public static string LangDir => AppDataPaths.Lang;

        /// <summary>
        /// Set to true once the picker dialog has been shown in this session, and reset to false at
        /// each startup before the license check.
        /// </summary>
        public static bool StartupModePickerShown { get; set; } = false;


        // Installer detection via Mutex
        private static Mutex? _installerDetectionMutex;

        private static string CrashLogPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");

        /// <summary>
        /// Order matters here. Exception handlers are attached first so failures while loading
        /// settings or the license are logged. Settings are loaded before anything reads
        /// SettingsStore.Current. The license notice is awaited and dismissed before any mode
        /// window exists.
        /// </summary>
        private async void App_Startup(object sender, StartupEventArgs e)
        {
            // Don't use ShutdownMode=OnMainWindowClose until we have a chosen Window.
            // Otherwise the modal license dialog below becomes the "main window" and the
            // whole app dies when the user closes it, without ever reaching startup mode
            // selection.
            _installerDetectionMutex = new Mutex(false, "ComfortSingleInstanceMutex");

            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            Exit += App_Exit;
            SessionEnding += App_SessionEnding;

            SettingsStore.Load();
            UpdaterSelfHeal.PromoteIfPresent();
            StartupModePickerShown = false;
            // Logs only whether the license code and hidden key hash are present, never their
            // values.
            AppTraceLogger.Trace("STARTUP",
                $"Settings loaded. FileLogging={SettingsStore.Current.FileLoggingEnabled}; " +
                $"StartupLicenseTrace={SettingsStore.Current.StartupLicenseTraceEnabled}; " +
                $"HasLicense={!string.IsNullOrWhiteSpace(SettingsStore.Current.LicenseCode)}; " +
                $"HasHiddenHash={!string.IsNullOrWhiteSpace(SettingsStore.Current.HiddenFeatureUnlockKeyHash)}; " +
                $"Language={SettingsStore.Current.Language ?? "ru"}");
            // A null notice means there is nothing to report; otherwise IsError selects the Error
            // icon instead of Warning.
            LicenseNotice? licenseNotice = await LicenseStartup.RunAsync(SettingsStore.Current);
            if (licenseNotice != null)
            {
                ThemedMessageBox.Show(
                    licenseNotice.Body,
                    licenseNotice.Title,
                    MessageBoxButton.OK,
                    licenseNotice.IsError ? MessageBoxImage.Error : MessageBoxImage.Warning);
            }

            var lang = SettingsStore.Current.Language;
            // An empty or whitespace setting falls back to Russian; for example "" or "  " becomes
            // "ru".
            if (string.IsNullOrWhiteSpace(lang)) lang = "ru";
            LocalizationManager.Instance.SetLanguage(lang, LangDir);

            // The picker is shown only when HiddenFeatureAccess allows it; otherwise control falls
            // through to the shell MainWindow below.
            if (HiddenFeatureAccess.ShouldShowStartupModePicker(SettingsStore.Current))
            {
                AppTraceLogger.Trace("STARTUP", "Startup mode picker is allowed. Showing chooser.");
                var chooser = new StartupModeWindow();
                chooser.SetLicensedGreeting(LicenseManager.GetLicensedUserName(SettingsStore.Current));
                StartupModePickerShown = true;
                var showResult = chooser.ShowDialog();
                // Any outcome other than OK with a chosen mode, such as closing the picker, ends
                // the app. The explicit Shutdown is required because explicit shutdown mode would
                // otherwise keep the process alive with no windows.
                if (showResult != true || chooser.SelectedMode == null)
                {
                    AppTraceLogger.Trace("STARTUP", "Startup mode picker cancelled. Shutting down app.");
                    Shutdown();
                    return;
                }

                AppTraceLogger.Trace("STARTUP", $"Startup mode selected: {chooser.SelectedMode}");
                Window selectedWindow = CreateModeWindow(chooser.SelectedMode.Value);
                // MainWindow is assigned before the shutdown mode changes, so from then on only
                // closing the selected window ends the app.
                MainWindow = selectedWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                AppTraceLogger.Trace("STARTUP", $"Showing startup-selected window: {selectedWindow.GetType().Name}");
                selectedWindow.Show();
                return;
            }

            AppTraceLogger.Trace("STARTUP", "Startup mode picker is not allowed. Opening MainWindow.");
            var main = new Comfort.Shell.MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            AppTraceLogger.Trace("STARTUP", $"Showing startup-selected window: {main.GetType().Name}");
            main.Show();
        }

        /// <summary>
        /// Airbag and Cluster map to their own windows; any other value falls back to the shell
        /// MainWindow.
        /// </summary>
        private static Window CreateModeWindow(StartupModeChoice mode)
        {
            return mode switch
            {
                StartupModeChoice.Airbag => new AirbagWindow(),
                StartupModeChoice.Cluster => new ClusterWindow(),
                _ => new Comfort.Shell.MainWindow()
            };
        }

        /// <summary>
        /// True only while SwitchMode is inside current.Close(), so code running during that close
        /// can tell a mode switch from an ordinary close. The finally block clears it even if Close
        /// throws.
        /// </summary>
        public static bool IsSwitchingMode { get; private set; }

        /// <summary>
        /// Uses the same gate as the startup picker, so switching is offered only when the picker
        /// would appear at startup.
        /// </summary>
        public static bool CanSwitchMode
            => HiddenFeatureAccess.ShouldShowStartupModePicker(SettingsStore.Current);

        public static void SwitchMode(System.Windows.Window current)
        {
            var app = System.Windows.Application.Current;
            // Switched to explicit shutdown first so that closing the current MainWindow does not
            // end the application.
            app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            IsSwitchingMode = true;
            try
            {
                current.Close();
            }
            finally
            {
                IsSwitchingMode = false;
            }

            if (current.IsVisible)
            {
                // The close was cancelled.
                app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                return;
            }
            AppTraceLogger.Trace("STARTUP", $"Back to the startup mode picker from {current.GetType().Name}");

            var chooser = new StartupModeWindow();
            chooser.SetLicensedGreeting(LicenseManager.GetLicensedUserName(SettingsStore.Current));
            // The chooser becomes MainWindow while explicit shutdown is still in effect, so
            // closing it ends the app only through the Shutdown call below.
            app.MainWindow = chooser;

            if (chooser.ShowDialog() != true || chooser.SelectedMode == null)
            {
                AppTraceLogger.Trace("STARTUP", "Startup mode picker cancelled. Shutting down app.");
                Comfort.Core.Update.UpdateManager.LaunchUpdaterForDeferredExit();
                app.Shutdown();
                return;
            }

            AppTraceLogger.Trace("STARTUP", $"Startup mode selected: {chooser.SelectedMode}");
            var selectedWindow = CreateModeWindow(chooser.SelectedMode.Value);
            app.MainWindow = selectedWindow;
            app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            selectedWindow.Show();
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            AppTraceLogger.Trace("LIFECYCLE", $"Application exit. ExitCode={e.ApplicationExitCode}");
        }

        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            AppTraceLogger.Trace("LIFECYCLE", $"Session ending. Reason={e.ReasonSessionEnding}; Cancel={e.Cancel}");
        }

        /// <summary>
        /// Appends one entry to crash.log: a timestamp line with the title, then the exception's
        /// ToString() or "(null)", then a line of 80 dashes. Any failure while formatting or
        /// writing is swallowed, so a crash handler never throws a second exception.
        /// </summary>
        private static void WriteCrash(string title, Exception? ex)
        {
            try
            {
                string text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}{Environment.NewLine}{
                    (ex != null ? ex.ToString() : "(null)")}{Environment.NewLine}{new string('-', 80)}{Environment.NewLine}";
                File.AppendAllText(CrashLogPath, text, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            WriteCrash("DispatcherUnhandledException", e.Exception);
            ThemedMessageBox.Show(
                e.Exception.ToString(),
                "Unhandled UI exception",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher running, so the app continues
            // after the dialog instead of terminating.
            e.Handled = true;
        }

        private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be something other than an Exception; the as cast then yields
            // null and the entry records "(null)".
            WriteCrash("AppDomain.CurrentDomain.UnhandledException", e.ExceptionObject as Exception);
        }

        private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            WriteCrash("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marks the exception observed after logging, so it is not treated as unobserved any
            // further.
            e.SetObserved();
        }
    }
}
