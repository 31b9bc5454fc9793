/*
 * Drives the main window of a comfort-module diagnostic tool: it opens a KW1281 session to the
 * module, parses the identification into the `_ecu*` fields, and shows them in the status block
 * and the ident card. Connecting, reading or writing EEPROM, restoring coding and the profile
 * coding actions either reuse `_activeSession` or take a short-lived lease or session of their
 * own. `_hasIdent` and the parsed family decide whether the family-specific child windows and dump
 * actions may open. Actions go to a capped in-window list and a log file. Theme, language, debug
 * mode, update banner and the car-profile panel with its coding grid share the same window state.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BitFab.KW1281Test.Ccm;
using Comfort.Core.Diagnostics;
using Comfort.Core.Kw1281;
using Comfort.Core.Update;
using Comfort.Core.Profiles;
using Comfort.Core.Localization;
using Comfort.Core.Settings;
using Comfort.UI;
using Microsoft.Win32;

namespace Comfort.Shell;


/// <summary>
/// Логика взаимодействия для MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    // CCM family logic
    private IReadOnlyList<CcmDoorModule>? _doorModules;
    /// <summary>
    /// Whether the door-module list under its header is shown; flipped by the header click, then
    /// RefreshDoorModulesUi redraws the panel from it.
    /// </summary>
    private bool _doorModulesExpanded;

    // Single open module session, reused by the other windows instead of each
    // one opening its own link; null whenever no connection is kept open.
    private Kw1281Session? _activeSession;
    /// <summary>
    /// Set by the Closed handler before the session is disposed, so a connect that finishes its
    /// await after the window closed does not keep a new session open.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// True only after a connect where the session reported itself identified and a non-blank part
    /// number was parsed. It gates child windows, dump actions and the status display, and it is
    /// cleared on disconnect, on connection loss and after a dump read that had to open its own
    /// session.
    /// </summary>
    private bool _hasIdent;
    private string _identSummary = "—";
    private string _identRaw = "";
    private bool _debugEnabled;
    /// <summary>
    /// Override most recently picked in the debug family dialog, or null for automatic; stored even
    /// when opening is then refused.
    /// </summary>
    private string? _forcedFamilyOverride;

    /// <summary>
    /// Re-entry guard for ReadFullDumpAsync: set before the progress window appears and cleared in
    /// its finally block.
    /// </summary>
    private bool _readingCcmDump;
    /// <summary>
    /// Written only by ParseIdent, so a later parse, including one of an error message or of a
    /// dump's ECU info, replaces it.
    /// </summary>
    private CcmFamily _moduleFamily = CcmFamily.Unknown;


    /// <summary>
    /// Derived from the resolved theme path at startup and flipped by the theme toggle;
    /// UpdateInfoBlock reads it to name the current theme.
    /// </summary>
    private bool _isDark = true;

    private string _ecuPartNo = "";
    private string _ecuAddrOrType = "";
    private string _ecuComponent = "";
    private string _ecuVariant = "";
    private string _ecuRevision = "";
    private string _ecuRawLine = "";
    /// <summary>
    /// Holds at most the last three letters typed with Shift held; see MainWindow_PreviewKeyDown.
    /// </summary>
    private string _vagBuffer = "";
    private string _ecuCoding = "";
    private string _ecuWsc = "";
    private List<string> _identLines = new();

    /// <summary>
    /// Cap for the in-window list only; LogAction inserts at index 0 and trims from the end, so the
    /// oldest entries drop first.
    /// </summary>
    private const int MaxActions = 200;
    private ObservableCollection<string> _recentActions = new();

    private readonly ObservableCollection<CarProfile> _profiles = new();
    /// <summary>
    /// Rows bound to CodingGrid, rebuilt by RefreshCodingGrid and read back when a cell edit ends
    /// or coding is applied.
    /// </summary>
    private readonly ObservableCollection<CodingSetViewModel> _codingRows = new();
    private bool _profilesPanelOpen = false;
    /// <summary>
    /// Profile currently shown in the edit form; ProfilesRefreshList sets it to null, and selecting
    /// a list item sets it again.
    /// </summary>
    private CarProfile?        _currentProfile;
    /// <summary>
    /// Profile passed to the comfort window and shown in the info block; unlike _currentProfile it
    /// survives list reloads.
    /// </summary>
    private CarProfile?        _activeProfile;

    public MainWindow()
    {
        // Must run first: every statement below uses named elements created by the XAML.
        InitializeComponent();
        SwitchModeButton.Visibility = App.CanSwitchMode
            ? Visibility.Visible : Visibility.Collapsed;

        // PreviewKeyDown tunnels from the window down, so the key sequence is seen even when a
        // focused child control handles the key.
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        // Обновление информационных блоков и навигации профилей откладываем до Loaded.
        Loaded += (_, _) =>
        {
            UpdateInfoBlock();
            UpdateStatusBlock();
            UpdateProfilesNavVisibility();
        };
        // Runs after the info handler above; any failure in the check is swallowed inside
        // CheckForUpdateAsync, so startup does not fail on it.
        Loaded += async (_, _) => await CheckForUpdateAsync();
        // Освобождаем активную сессию (COM-порт) при любом закрытии главного окна.
        Closed += (_, _) =>
        {
            AppTraceLogger.Trace("LIFECYCLE", "MainWindow closed.");
            // Set before disposing so an in-flight connect sees the window is gone and releases
            // its session instead of storing it.
            _closed = true;
            // Releases the COM port if a persistent session is still held; null when nothing is
            // kept open.
            _activeSession?.Dispose();
            // Отложенная установка обновления запускается при закрытии окна,
            // если не идёт переключение режима.
            if (!App.IsSwitchingMode)
                UpdateManager.LaunchUpdaterForDeferredExit();
        };


        // Stored theme resolves as: "Light" gives the light dictionary, "Dark" or blank gives the
        // dark one, and anything else is taken as a dictionary path, which is what
        // ToggleTheme_Click saves. Example: "Themes/Theme.Light.xaml" passes through unchanged.
        var savedTheme = SettingsStore.Current.Theme;
        string theme = savedTheme.Equals("Light", StringComparison.OrdinalIgnoreCase)
            ? "Themes/Theme.Light.xaml"
            : savedTheme.Equals("Dark", StringComparison.OrdinalIgnoreCase)
                ? "Themes/Theme.Dark.xaml"
                : string.IsNullOrWhiteSpace(savedTheme)
                    ? "Themes/Theme.Dark.xaml"
                    : savedTheme;

        // Fills _recentActions from the log file before ActionsList is bound to it further down.
        LoadRecentLogFromFile();

        // Read before the Loaded handler below and the startup debug line, which both depend on
        // it.
        _debugEnabled = GetPersistedDebugEnabled();

        // После загрузки окна применяем сохранённое состояние галочки debug.
        Loaded += (_, __) =>
        {
            try
            {
                // The toggle's checked state is restored only after Loaded; until then clicking it
                // has not happened, so DebugMode_Click has not persisted anything new.
                if (DebugToggle != null)
        DebugToggle.IsChecked = _debugEnabled;

                // The tooltip lists the resolved log folder and file so the user can find the
                // debug output; rebuilt in DebugMode_Click when the state changes.
                if (DebugToggle != null)
                    DebugToggle.ToolTip = $"{LocalizationManager.Instance.T("top.debug.tip")}\n\nLogs: {GetLogsDir()}\nFile: {GetLogFilePath()}";

                if (_debugEnabled)
                {
                    DebugLog("UI", $"Debug enabled on startup. LogsDir={GetLogsDir()}; LogFile={GetLogFilePath()}");
                }
            }
            catch
            {
                // ignore
            }
        };

        // DebugLog also checks the flag; checking here first avoids building the version and
        // settings string when debug is off.
        if (_debugEnabled)
        {
            DebugLog("UI", $"Started. Version={Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "—"}; Theme={SettingsStore.Current.Theme}; Language={SettingsStore.Current.Language}");
        }

        // Any resolved path without "Light" counts as dark, so a custom dictionary path starts the
        // toggle from the dark side.
        _isDark = !theme.Contains("Light", StringComparison.OrdinalIgnoreCase);
        ApplyTheme(theme);
        UpdateBrandText();
        // Автоматически обновлять бренд-текст при смене языка
        LocalizationManager.Instance.LanguageChanged += (_, __) => UpdateBrandText();

        // Bound after LoadRecentLogFromFile; new entries appear on top because LogAction inserts
        // at index 0.
        ActionsList.ItemsSource = _recentActions;

        if (CodingGrid != null)
            CodingGrid.ItemsSource = _codingRows;
        // First line of this session's log; it goes after the lines loaded from file.
        LogT("UI", "log.ui.started");

    }

    /// <summary>
    /// Splits the localized brand at its first dash: the text up to and including the dash is
    /// plain, and the rest is accented. Example: "ABC-XYZ" gives "ABC-" plain and "XYZ" accented; a
    /// brand without a dash is one plain run.
    /// </summary>
    private void UpdateBrandText()
    {
        var brand = LocalizationManager.Instance.T("app.brand");
        BrandText.Inlines.Clear();
        int dash = brand.IndexOf('-');
        if (dash >= 0)
        {
            BrandText.Inlines.Add(new Run(brand[..(dash + 1)]));
            var accent = new Run(brand[(dash + 1)..]);
            // A resource reference rather than a fixed brush, so the accent colour follows
            // ApplyTheme when the theme dictionary is swapped.
            accent.SetResourceReference(TextElement.ForegroundProperty, "App.Accent");
            BrandText.Inlines.Add(accent);
        }
        else
        {
            BrandText.Inlines.Add(new Run(brand));
        }
    }

    // ================= Дверные блоки =================

    private async Task ReadDoorModulesAsync(Kw1281Session session)
    {
        // Cleared first so a non-native session, or a failed read, never leaves the door list of a
        // previous connection in place.
        _doorModules = null;
        if (!session.IsNativeCcm)
            return;

        try
        {
            // A separate ReadIdent command on the same session; its ident lines are parsed again
            // just to extract the door modules.
            string identOutput = await session.RunCommandAsync("ReadIdent", CancellationToken.None);
            _doorModules = CcmDoorModules.Parse(ComfortIdentParser.Parse(identOutput, null).IdentLines);
            // Applied before the null check, so the session is always updated from the latest
            // parse result, null included.
            ApplyDoorModules(session);
            if (_doorModules == null)
            {
                AppendLog("Двери: блок комфорта не прислал сведений о дверных блоках.");
                return;
            }

            // One entry per door: its diagnostic address, then the raw ident line or a
            // not-responding note, joined with "; ".
            AppendLog("Двери: " + string.Join("; ", _doorModules.Select(d =>
                CcmCodingUnits.DiagnosticAddress(d.Door) + " " + (d.Present ? d.RawLine : "не отвечает"))));
        }
        catch (Exception ex)
        {
            // A failure here does not abort the connect; it is logged only in debug mode.
            DebugLog("IDENT", "ReadIdent for door modules failed: {0}", ex.Message);
        }
    }

    private void ApplyDoorModules(Kw1281Session session)
        => session.AbsentDoorControllers = CcmDoorModules.AbsentControllers(_doorModules);

    private void RefreshDoorModulesUi()
    {
        // The panel is hidden without identification or door data, so stale modules are not shown
        // after a disconnect.
        if (!_hasIdent || _doorModules == null || _doorModules.Count == 0)
        {
            DoorModulesPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var loc = LocalizationManager.Instance;
        DoorModulesPanel.Visibility = Visibility.Visible;
        // Header shows an arrow for the expanded state and a present-of-total count. Example: four
        // modules with three present reads "Door modules: 3 of 4" after the arrow.
        DoorModulesHeaderText.Text = (_doorModulesExpanded ? "▾ " : "▸ ") + string.Format(
            loc.T("ident.doors.header", "Door modules: {0} of {1}"),
            _doorModules.Count(d => d.Present),
            _doorModules.Count);
        DoorModulesList.Visibility = _doorModulesExpanded ? Visibility.Visible : Visibility.Collapsed;
        // Rows are rebuilt from scratch on every call, so collapsing, re-expanding or
        // re-identifying never duplicates them.
        DoorModulesList.Children.Clear();
        foreach (var module in _doorModules)
        {
            // The door's diagnostic address is the fallback text when the localization key for its
            // name is missing.
            string name = loc.T(CcmCodingUnits.NameKey(module.Door), CcmCodingUnits.DiagnosticAddress(module.Door));
            string state = module.Present
                ? (module.PartNo + " " + module.Description).Trim()
                : loc.T("ident.doors.notResponding", "not responding");
            DoorModulesList.Children.Add(new TextBlock
            {
                Text = name + " — " + state,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = (Brush)FindResource(module.Present ? "App.Text" : "App.TextMuted")
            });
        }
    }

    private void DoorModulesHeader_Click(object sender, MouseButtonEventArgs e)
    {
        _doorModulesExpanded = !_doorModulesExpanded;
        RefreshDoorModulesUi();
    }

    // ================= Сессия =================

    private string GetPort() => ConnectionSettings.Port;

    private int GetBaud() => ConnectionSettings.Baud;

    /// <summary>
    /// Fixed controller address passed to OpenAsync by the dump and coding reads; the connect
    /// button passes the same literal.
    /// </summary>
    private int GetControllerAddress() => 46;

    /// <summary>
    /// Returns a lease over the active session or a new connection, or null after showing an error;
    /// callers must check for null and dispose the lease to release it.
    /// </summary>
    private async Task<ComfortSessionLease?> AcquireSessionAsync(string errorTitle)
    {
        try
        {
            // Lets the lease decide whether to reuse _activeSession; the caller never touches the
            // session's lifetime directly.
            return await ComfortSessionLease.AcquireAsync(_activeSession, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "Не удалось подключиться к блоку комфорта.\n\n" + ex.Message,
                errorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// Turns a session command into an exit-code tuple and does not let exceptions out: success
    /// gives (0, output, ""), any exception gives (1, "", message). With a session it runs on that
    /// session; without one it takes a lease just for this single command.
    /// </summary>
    private async Task<(int ExitCode, string Stdout, string Stderr)> RunKw1281Async(string commandWithoutAddress, Kw1281Session? session = null)
    {
        try
        {
            if (session != null)
            {
                string output = await session.RunCommandAsync(commandWithoutAddress, CancellationToken.None);
                return (0, output, "");
            }

            // The lease is disposed when the method returns, so a one-off connection does not
            // outlive the command.
            using var lease = await ComfortSessionLease.AcquireAsync(_activeSession, CancellationToken.None);
            string leaseOutput = await lease.Session.RunCommandAsync(commandWithoutAddress, CancellationToken.None);
            return (0, leaseOutput, "");
        }
        catch (Exception ex)
        {
            return (1, "", ex.Message);
        }
    }

    // ================= CCM =================

    private string? AskFamilyOverrideIfDebug(string? detectedFamily, string windowTitle)
    {
        // Outside debug mode no dialog is shown and null means the detected family is used.
        if (!_debugEnabled)
            return null;

        var detected = string.IsNullOrWhiteSpace(detectedFamily)
            ? LocalizationManager.Instance.T("debug.family.detected.unknown")
            : detectedFamily;

        // The translation stores line breaks as the two characters backslash and n, which are
        // turned into real newlines here before display.
        var msg = string.Format(
            LocalizationManager.Instance.T("debug.family.message.window"),
            detected,
            windowTitle).Replace("\\n", System.Environment.NewLine);
        var result = Windows.DebugChoiceDialog.Show(this, msg);
        // Yes forces 1C0, No forces 1J0, and any other answer, such as closing the dialog, keeps
        // automatic detection.
        return result switch
        {
            MessageBoxResult.Yes => "1C0",
            MessageBoxResult.No => "1J0",
            _ => null
        };
    }

    /// <summary>
    /// Decides whether a family-bound action may run: the family to use must be 1C0 or 1J0, and
    /// either identification succeeded or debug mode forced a family. Example: debug on, no
    /// identification, detected "" and the user answers Yes gives familyToUse "1C0" with a non-null
    /// override, so the result is true; without debug the same state gives false.
    /// </summary>
    private bool TryResolveFamilyForWindow(string windowTitle, out string? detectedFamily, out string? forcedFamilyOverride, out string? familyToUse)
    {
        detectedFamily =
            _moduleFamily == CcmFamily.CCM_1C0 ? "1C0" :
            _moduleFamily == CcmFamily.CCM_1J0 ? "1J0" :
            "";

        forcedFamilyOverride = AskFamilyOverrideIfDebug(detectedFamily, windowTitle);
        // A forced family wins over detection; with no override and an unknown family this stays
        // "" and the check below fails.
        familyToUse = forcedFamilyOverride ?? detectedFamily;

        if (!string.IsNullOrWhiteSpace(familyToUse))
        {
            if (familyToUse == "1C0" || familyToUse == "1J0")
            {
                return _hasIdent || (_debugEnabled && !string.IsNullOrWhiteSpace(forcedFamilyOverride));
            }
        }

        return false;
    }

    private bool EnsureFamilyWindowAllowed(string windowTitle, out string? familyToUse, out string? forcedFamilyOverride)
    {
        bool allowed = TryResolveFamilyForWindow(windowTitle, out var detectedFamily, out forcedFamilyOverride, out familyToUse);
        // Stored even when the window is refused.
        _forcedFamilyOverride = forcedFamilyOverride;

        if (allowed)
            return true;

        ThemedMessageBox.Show(
            this,
            string.Format(LocalizationManager.Instance.T("family.open.notAllowed.body"), windowTitle),
            string.Format(LocalizationManager.Instance.T("family.open.notAllowed.title"), windowTitle),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        // Logs every input of the refusal decision so a blocked open can be traced afterwards.
        AppendLog($"{windowTitle} window blocked. hasIdent={_hasIdent}, debug={_debugEnabled}, detected={detectedFamily}, override={forcedFamilyOverride ?? "AUTO"}");
        return false;
    }

    private void CloseProfilesPanel()
    {
        // No-op when the panel is already closed, so every navigation click can call it.
        if (!_profilesPanelOpen) return;
        _profilesPanelOpen = false;
        ProfilesPanelGrid.Visibility = Visibility.Collapsed;
        DashboardPanel.Visibility = Visibility.Visible;
    }

    private void Comfort_Click(object sender, RoutedEventArgs e)
    {
        CloseProfilesPanel();
        string windowTitle = LocalizationManager.Instance.T("nav.comfort");
        if (!EnsureFamilyWindowAllowed(windowTitle, out var familyToUse, out var forcedFamilyOverride))
            return;

        // False only when debug is on and a family was forced in the dialog; in every other
        // allowed case the window reads the module on its own.
        bool autoRead = !_debugEnabled || forcedFamilyOverride == null;

        // The window gets _activeSession, which is null when no persistent connection is kept.
        var win = new Modules.Comfort.Windows.ComfortWindow(familyToUse, GetLogsDir(), autoRead, _activeSession)
        {
            Owner              = this,
            ActiveProfile      = _activeProfile,
            IsLicensed         = IsLicensed(),
            IsDebugMode        = _debugEnabled,
            DoorModules        = _doorModules,
        };
        win.LogRequested += AppendLog;
        // Keeps this window in step when the child window switches profile: the list selection
        // moves to the profile with the same Id, and the selection handler then updates both
        // profile fields.
        win.ActiveProfileChanged += profile =>
        {
            _activeProfile = profile;
            var match = _profiles.FirstOrDefault(p => p.Id == profile.Id);
            if (match != null) ProfilesList.SelectedItem = match;
            UpdateActiveProfileDisplay();
        };
        win.Show();
        AppendLog($"Open {windowTitle} window, family={familyToUse}, autoRead={autoRead}, override={forcedFamilyOverride ?? "AUTO"}, debug={_debugEnabled}, hasIdent={_hasIdent}, profile={_activeProfile?.Name ?? "—"}, licensed={IsLicensed()}");
    }

    // AppendLog — записи из CCM-окон помечаются областью CCM
    public void AppendLog(string message)
        => LogAction("CCM", message);

    /// <summary>Локализованная запись в журнал: ключ + подстановочные аргументы.</summary>
    private void LogT(string area, string key, params object[] args)
    {
        // The localized template is used verbatim when there are no arguments, so braces in it are
        // not passed through string.Format, which would throw on a placeholder with no argument.
        string fmt = LocalizationManager.Instance.T(key);
        string msg = args == null || args.Length == 0 ? fmt : string.Format(fmt, args);
        LogAction(area, msg);
    }

    // ================= С чтением/записью EEPROM =================

    private int GetWriteChunkSize()
    {
        // Max data bytes per write chunk, default 8.
        int cs = SettingsStore.Current.EepromWriteChunkSizeBytes;
        // A zero or negative setting falls back to 8 bytes per chunk.
        return cs <= 0 ? 8 : cs;
    }

    /// <summary>
    /// Without arguments the name is built for start 0 and length 20992, the same range the dump
    /// reads request.
    /// </summary>
    private string BuildDumpName(int? dumpStart = null, int? dumpLength = null, bool mapped = false)
        => CcmDumpReport.BuildFileName(_ecuPartNo, dumpStart ?? 0, dumpLength ?? 20992, mapped);

    private bool DumpAllowed()
    {
        // Debug mode lets dump actions run without identification.
        if (_hasIdent || _debugEnabled)
            return true;

        ThemedMessageBox.Show(
            "Сначала выполните идентификацию блока.",
            "EEPROM",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private void Thanks_Click(object sender, RoutedEventArgs e)
    {
        var win = new Modules.Comfort.Windows.ThanksWindow.ThanksWindow
        {
            Owner = this
        };
        win.ShowDialog();
    }
    private void SupportMe_Click(object sender, RoutedEventArgs e)
    {
        var win = new Modules.Comfort.Windows.SupportMeWindow
        {
            Owner = this
        };
        win.ShowDialog();
    }
    /// <summary>
    /// Устанавливает подключение к блоку, либо отключается от текущей
    /// сессии, если она уже открыта. При постоянном подключении
    /// `Kw1281Session` остаётся за этой формой и переиспользуется остальными
    /// окнами, чтобы на порту не было нескольких соединений.
    /// </summary>
    private async void ConnectToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click disconnects: the loss handler is detached before disposal, and
        // identification is cleared so the UI returns to the not-connected state.
        if (_activeSession != null)
        {
            // Подключено — такой кнопке только отключение.
            _activeSession.ConnectionLost -= ActiveSession_ConnectionLost;
            _activeSession.Dispose();
            _activeSession = null;
            _hasIdent = false;
            AppendLog("Отключено от блока - COM-порт освобождён.");
            UpdateStatusBlock();
            UpdateIdentInfoCard();
            return;
        }

        // Подключение: открываем нативную сессию и разбираем идентификацию.
        try
        {
            LogT("IDENT", "log.ident.start");
            StatusStateText.Text = LocalizationManager.Instance.T("status.connecting");
            StatusLed.Style = (Style)FindResource("App.Led.Warn");
            StatusIdentText.Text = "…";

            if (_activeSession != null)
            {
                _activeSession.ConnectionLost -= ActiveSession_ConnectionLost;
            }
            _activeSession?.Dispose();
            _activeSession = null;

            string port = ConnectionSettings.Port;
            int baud = ConnectionSettings.Baud;
            LogT("IDENT", "log.ident.cmd", $"Kw1281Core: {port}, {baud} baud, CCM 0x46");
            LogT("IDENT", "log.ident.wait", 20);

            Kw1281Session session;
            try
            {
                // Failure to open is handled here without rethrowing; the error text goes through
                // ParseIdent, which replaces the ident fields of any earlier connection with
                // whatever the parser makes of it.
                session = await Kw1281Session.OpenAsync(port, baud, 46);
            }
            catch (Exception ex)
            {
                DebugLog("IDENT", $"Kw1281Session.OpenAsync failed: {ex.Message}");
                _identRaw = ex.Message;
                ParseIdent(ex.Message, "");
                _hasIdent = false;
                LogT("IDENT", "log.ident.fail");
                UpdateStatusBlock();
                UpdateIdentInfoCard();
                return;
            }

            // Door modules are read only from a session that reports itself identified, before the
            // decision to keep or release it.
            if (session.IsIdentified)
                await ReadDoorModulesAsync(session);

            // Only a persistent session is kept and watched for loss, and only while the window is
            // open. Otherwise the port is released immediately, and later actions open their own
            // connection.
            if (SettingsStore.Current.ComfortPersistentSession && !_closed)
            {
                // Only the kept session is watched; ActiveSession_ConnectionLost releases it if
                // the link drops.
                _activeSession = session;
                session.ConnectionLost += ActiveSession_ConnectionLost;
            }
            else
            {
                // Без persistent-подключения сессия не остаётся открытой
                // между действиями — освобождаем порт сразу.
                session.Dispose();
            }
            DebugLog("IDENT", $"Kw1281Session opened. IsIdentified={session.IsIdentified}");
            DebugLog("IDENT", "StartupLog:\n" + Truncate(session.StartupLog, 4000));

            LogT("IDENT", "log.ident.done", 0, false);
            // The session's startup log is the identification source; it is stored raw and then
            // parsed into the _ecu* fields.
            _identRaw = session.StartupLog;
            LogT("IDENT", "log.ident.parse");
            ParseIdent(session.StartupLog, "");

            DebugLog("IDENT", $"Parsed: PartNo={_ecuPartNo}; AddrOrType={_ecuAddrOrType}; Component={_ecuComponent}; Variant={_ecuVariant}; Revision={_ecuRevision}; Coding={_ecuCoding}; WSC={_ecuWsc}; Family={_moduleFamily}");
            if (_identLines.Count > 0)
                DebugLog("IDENT", $"Ident lines ({_identLines.Count}): {string.Join(" | ", _identLines)}");

            // Both conditions are required: an identified session whose parsed part number is
            // blank still counts as not identified.
            _hasIdent = session.IsIdentified && !string.IsNullOrWhiteSpace(_ecuPartNo);

            if (_hasIdent)
                LogT("IDENT", "log.ident.ok", _ecuPartNo, _ecuVariant, _ecuCoding, _ecuWsc);
            else
                LogT("IDENT", "log.ident.fail");

            // Run after _hasIdent is set, because both the status block and the ident card read
            // it.
            UpdateStatusBlock();
            UpdateIdentInfoCard();
        }
        catch (Exception ex)
        {
            // Unexpected failures set the error LED and message directly; UpdateStatusBlock is not
            // called here, since it would overwrite them with the plain not-connected state.
            _hasIdent = false;
            StatusStateText.Text = LocalizationManager.Instance.T("status.failed");
            StatusLed.Style = (Style)FindResource("App.Led.Err");
            StatusIdentText.Text = ex.Message;
            LogT("IDENT", "log.ident.error", ex.Message);
            DebugLog("IDENT", $"Exception: {ex.Message}\n{ex}");
        }
    }

    /// <summary>
    /// Handles loss of the persistent link: the work is marshalled onto the UI thread, and an event
    /// from a session that is no longer _activeSession is ignored, so an old session cannot tear
    /// down a newer one.
    /// </summary>
    private void ActiveSession_ConnectionLost(object? sender, string message)
    {
        Dispatcher.Invoke(() =>
        {
            if (_activeSession != sender) return;
            _activeSession.ConnectionLost -= ActiveSession_ConnectionLost;
            _activeSession.Dispose();
            _activeSession = null;
            _hasIdent = false;
            AppendLog($"Соединение с блоком потеряно ({message}). Порт освобождён.");
            UpdateStatusBlock();
            UpdateIdentInfoCard();
        });
    }

    private async void ReadEeprom_Click(object sender, RoutedEventArgs e)
    {
        await ReadFullDumpAsync();
    }

    private async Task ReadFullDumpAsync()
    {
        // A second click while a read is running returns at once instead of opening a second
        // session on the port.
        if (_readingCcmDump)
            return;

        _readingCcmDump = true;
        using var cancellation = new CancellationTokenSource();
        var progress = new BusyProgressWindow(LocalizationManager.Instance.T("quick.ccm_dump.connecting", "Connecting to the comfort module..."))
        {
            Owner = this
        };
        // Closing the progress window cancels the read; the finally block closes it again, which
        // is also harmless once the read has ended.
        progress.Closed += (_, _) => cancellation.Cancel();
        // Disables the main window during the read so no other action can start on the same port.
        IsEnabled = false;
        progress.Show();
        Kw1281Session? ownedSession = null;

        try
        {
            // Reuses the persistent session when one exists; otherwise a session is opened just
            // for this read and disposed in the finally block.
            var activeDumpSession = _activeSession;
            if (activeDumpSession == null)
            {
                ownedSession = await Kw1281Session.OpenAsync(GetPort(), GetBaud(), GetControllerAddress(), cancellation.Token);
                ApplyDoorModules(ownedSession);
                activeDumpSession = ownedSession;
            }

            // Progress is created on the UI thread, so its callbacks update the progress window
            // there; updates after cancellation are dropped, and the message names a fast or full
            // read depending on whether the plan is mapped.
            var dumpProgress = new Progress<CcmDumpProgress>(value =>
            {
                if (cancellation.IsCancellationRequested)
                    return;

                var messageKey = value.IsMapped ? "quick.fast_ccm_dump.progress" : "quick.full_ccm_dump.progress";
                progress.SetMessage(string.Format(
                    LocalizationManager.Instance.T(messageKey, "Reading EEPROM: {0}/{1} bytes..."),
                    value.CompletedBytes,
                    value.TotalBytes));
            });
            // Reads the whole range from address 0, length 20992; ranges the module refuses are
            // skipped and reported in the result instead of failing the read.
            var result = await activeDumpSession.ReadCcmDumpAsync(
                0,
                20992,
                skipRefusedRanges: true,
                progress: dumpProgress,
                cancellationToken: cancellation.Token);
            _identRaw = result.DiagnosticLog;
            // The dump's ECU info replaces the ident fields shown on the card; _hasIdent is left
            // as it was.
            ParseIdent("ECU: " + result.EcuInfo, "");
            UpdateIdentInfoCard();
            DebugLog("EEPROM", "Native read log:\n" + result.DiagnosticLog);

            foreach (var line in CcmDumpReport.DescribeForLog(result))
                LogAction("EEPROM", line);

            // The progress window closes and the main window is enabled before the warning and
            // save dialogs, so they can be used; the finally block repeats this harmlessly.
            progress.Close();
            IsEnabled = true;

            // An incomplete dump is still offered for saving, after a warning that lists the
            // refused ranges with localized controller names.
            if (!result.IsComplete)
            {
                var loc = LocalizationManager.Instance;
                var refused = CcmDumpReport.DescribeRefusedRanges(result, controller =>
                    loc.T($"readByAddress.controller{controller}"));
                ThemedMessageBox.Show(
                    this,
                    string.Format(loc.T("quick.ccm_dump.refused"), refused),
                    "EEPROM",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // File name and title follow the read plan, so a mapped read is saved under its own
            // start and length.
            var dlg = new SaveFileDialog
            {
                Filter = "BIN (*.bin)|*.bin",
                Title = result.Plan.IsMapped
                    ? LocalizationManager.Instance.T("quick.fast_ccm_dump.save", "Save CCMreader dump (unread gaps = FF)")
                    : LocalizationManager.Instance.T("quick.full_ccm_dump.save", "Save full EEPROM dump"),
                FileName = BuildDumpName(result.Plan.StartAddress, result.Plan.FileLength, result.Plan.IsMapped),
                DefaultExt = ".bin",
                AddExtension = true
            };
            // Nothing is written if the user cancels the save dialog; the bytes read are then
            // discarded.
            if (dlg.ShowDialog(this) == true)
            {
                await File.WriteAllBytesAsync(dlg.FileName, result.Bytes);
                LogAction("EEPROM", $"Dump saved: {dlg.FileName}");
            }
        }
        catch (OperationCanceledException)
        {
            LogAction("EEPROM", "Native EEPROM read cancelled.");
        }
        catch (Exception ex)
        {
            DebugLog("EEPROM", $"Native read failed: {ex}");
            progress.Close();
            IsEnabled = true;
            ThemedMessageBox.Show(this, "Ошибка чтения EEPROM.\n\n" + ex.Message, "EEPROM", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            progress.Close();
            IsEnabled = true;
            _readingCcmDump = false;
            ownedSession?.Dispose();
            // A session opened only for this read is gone now, so identification no longer
            // reflects an open connection and is cleared.
            if (ownedSession != null)
                _hasIdent = false;
            UpdateStatusBlock();
        }
    }

    private async void WriteEeprom_Click(object sender, RoutedEventArgs e)
    {
        await WriteDumpAsync();
    }

    /// <summary>
    /// Writes a chosen .bin file into EEPROM from address 0 in chunks: it needs identification or
    /// debug mode, a readable file and confirmation, then writes each chunk through a temporary
    /// file over one leased session.
    /// </summary>
    private async Task WriteDumpAsync()
    {
        if (!DumpAllowed())
            return;

        var dlg = new OpenFileDialog
        {
            Filter = "BIN (*.bin)|*.bin",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dlg.ShowDialog(this) != true)
            return;

        string file = dlg.FileName;
        byte[] allBytes;

        // The start is fixed, so the file is always laid down from EEPROM address 0 upward.
        int start = 0;
        int chunkSize = GetWriteChunkSize();

        try
        {
            allBytes = File.ReadAllBytes(file);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, "Не удалось прочитать файл дампа.\n\n" + ex.Message,
                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        DebugLog("EEPROM", $"Write selected file: {file}; Size={allBytes.Length} bytes");

        DebugLog("EEPROM", $"Write requested. Port={GetPort()}; Baud={GetBaud()}; Addr={GetControllerAddress()}; Start={start}; ChunkSize={chunkSize}");

        if (ThemedMessageBox.Show(
            this,
            $"Записать дамп?\n\nФайл: {file}\nСтарт: {start}\nРазмер файла: {allBytes.Length} байт\nРазмер блока: {chunkSize} байт",
            "Подтверждение",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        var progress = new BusyProgressWindow("Запись EEPROM...");
        progress.Owner = this;
        progress.Show();

        try
        {
            using var sessionLease = await AcquireSessionAsync("Ошибка");
            if (sessionLease == null)
                return;

            // Ceiling division. Example: a 10-byte file with chunk size 8 gives 2 chunks of 8 and
            // 2 bytes; an empty file gives 0 chunks, the loop is skipped and the completion
            // message still appears.
            int totalChunks = (allBytes.Length + chunkSize - 1) / chunkSize;

            for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
            {
                int offset = chunkIndex * chunkSize;
                int count = Math.Min(chunkSize, allBytes.Length - offset);
                int chunkStart = start + offset;

                byte[] chunk = new byte[count];
                Array.Copy(allBytes, offset, chunk, 0, count);

                // Each chunk goes to its own temporary file named by its address plus a GUID,
                // because the LoadEeprom command takes a file path rather than bytes.
                string tempChunkFile = Path.Combine(
                    Path.GetTempPath(),
                    $"eeprom_chunk_{chunkStart}_{Guid.NewGuid():N}.bin");

                try
                {
                    File.WriteAllBytes(tempChunkFile, chunk);

                    // The path is quoted because the temp folder may contain spaces.
                    string cmdLine = $"LoadEeprom {chunkStart} \"{tempChunkFile}\"";

                    DebugLog("EEPROM", $"Write chunk {chunkIndex + 1}/{totalChunks}: Start={chunkStart}; Size={count}");
                    DebugLog("EEPROM", $"Write chunk command: {GetControllerAddress()} {cmdLine}");

                    progress.SetMessage($"Запись EEPROM... Блок {chunkIndex + 1}/{totalChunks}");
                    // All chunks run on the same leased session, so the port is opened at most
                    // once per write.
                    var (exitCode, stdout, stderr) = await RunKw1281Async(cmdLine, sessionLease.Session);

                    DebugLog("EEPROM", $"Write chunk result: Start={chunkStart}; ExitCode={exitCode}");
                    if (!string.IsNullOrWhiteSpace(stdout))
                        DebugLog("EEPROM", "Write chunk stdout:\n" + Truncate(stdout, 8000));
                    if (!string.IsNullOrWhiteSpace(stderr))
                        DebugLog("EEPROM", "Write chunk stderr:\n" + Truncate(stderr, 8000));

                    // The first failed chunk stops the write; chunks before it have already been
                    // written.
                    if (exitCode != 0)
                    {
                        ThemedMessageBox.Show(
                            this,
                            $"Ошибка записи EEPROM.\n\nБлок: {chunkIndex + 1}/{totalChunks}\nАдрес: {chunkStart}\nКод: {exitCode}\n\n{stderr}",
                            "Ошибка",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                }
                finally
                {
                    // The temp file is deleted whether or not the chunk succeeded; errors while
                    // deleting are ignored so they cannot hide the write result.
                    try
                    {
                        File.Delete(tempChunkFile);
                    }
                    catch
                    {
                    }
                }
            }

            ThemedMessageBox.Show(this, "Запись завершена.", "EEPROM",
                MessageBoxButton.OK, MessageBoxImage.Information);
            LogAction("EEPROM", "Dump written in chunks: " + file);
        }
        finally
        {
            progress.Close();
        }
    }

    private async void RestoreCodingFromDump_Click(object sender, RoutedEventArgs e)
    {
        await RestoreCodingFromDumpAsync();
    }

    /// <summary>
    /// Loads a coding dump file into EEPROM unchanged: it needs identification or debug mode and a
    /// resolvable family, parses the file for warnings, shows a byte preview, and after
    /// confirmation sends the file itself with LoadEeprom at the family's coding start address.
    /// </summary>
    private async Task RestoreCodingFromDumpAsync()
    {
        if (!DumpAllowed())
            return;

        string actionTitle = LocalizationManager.Instance.T("quick.restore_coding_dump");
        if (!TryResolveFamilyForCodingAction(actionTitle, out var familyToUse))
            return;

        var dialog = new OpenFileDialog
        {
            Filter = "BIN coding dump (*.bin)|*.bin",
            Title = actionTitle,
            CheckFileExists = true,
            Multiselect = false
        };

        string logsDir = GetLogsDir();
        if (Directory.Exists(logsDir))
            dialog.InitialDirectory = logsDir;

        if (dialog.ShowDialog(this) != true)
            return;

        CcmCodingDump dump;
        byte[] rawDump;
        try
        {
            // The parsed dump is used only for its warnings; the raw bytes read next are what is
            // previewed, and the file itself is what gets written.
            dump = CcmCodingDumpHelper.LoadFromFile(dialog.FileName, familyToUse, allowFullDump: false);
            rawDump = File.ReadAllBytes(dialog.FileName);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, ex.Message, actionTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (rawDump.Length == 0)
        {
            ThemedMessageBox.Show(this, "В выбранном файле нет байтов кодировки.", actionTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The target address depends on the family, so the same file lands at different addresses
        // for 1C0 and 1J0.
        int startAddress = CcmCodingDumpHelper.GetCodingDumpStart(familyToUse);
        // One preview line per byte: the address as five decimal digits, then the value in hex.
        // Example: start 1234 with first byte 0x0E gives "01234: 0x0E".
        string preview = string.Join(Environment.NewLine,
            rawDump.Select((value, index) => $"{(startAddress + index).ToString("00000", CultureInfo.InvariantCulture)}: 0x{value:X2}"));

        string warningText = dump.Warnings.Count == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, dump.Warnings);

        var result = ThemedMessageBox.Show(
            this,
            $"Загрузить кодировку в EEPROM как есть?\n\n" +
            $"Файл: {dialog.FileName}\n" +
            $"Family: {familyToUse}\n" +
            $"Стартовый адрес: {startAddress}\n" +
            $"Размер дампа: {rawDump.Length} байт\n\n" +
            $"Данные будут загружены без нормализации копий через LoadEeprom.\n\n" +
            $"{preview}{warningText}",
            actionTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        var progress = new BusyProgressWindow("Загрузка кодировки из дампа...")
        {
            Owner = this
        };
        progress.Show();

        try
        {
            // The chosen file is passed directly, without a temp copy; RunKw1281Async without a
            // session takes its own lease for this single command.
            string cmd = $"LoadEeprom {startAddress} \"{dialog.FileName}\"";
            progress.SetMessage("Загрузка кодировки как есть...");
            DebugLog("CCM", $"Restore raw coding command: {GetControllerAddress()} {cmd}");
            var (exitCode, stdout, stderr) = await RunKw1281Async(cmd);
            DebugLog("CCM", $"Restore raw coding result: Start={startAddress}; Size={rawDump.Length}; ExitCode={exitCode}");

            if (!string.IsNullOrWhiteSpace(stdout))
                DebugLog("CCM", "Restore raw coding stdout:\n" + Truncate(stdout, 8000));
            if (!string.IsNullOrWhiteSpace(stderr))
                DebugLog("CCM", "Restore raw coding stderr:\n" + Truncate(stderr, 8000));

            // A non-zero code means the command threw; stderr then holds the exception message.
            if (exitCode != 0)
            {
                ThemedMessageBox.Show(
                    this,
                    $"Ошибка загрузки кодировки.\n\nСтарт: {startAddress}\nРазмер: {rawDump.Length} байт\nКод: {exitCode}\n\n{stderr}",
                    actionTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LogAction("CCM", $"Raw coding loaded from dump: {dialog.FileName}; family={familyToUse}; start={startAddress}; bytes={rawDump.Length}");
            // Parser warnings are logged only after a successful load.
            foreach (var warning in dump.Warnings)
                LogAction("CCM", "[WARN] " + warning);

            ThemedMessageBox.Show(this, "Кодировка загружена из дампа как есть.", actionTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            progress.Close();
        }
    }

    /// <summary>
    /// Same rules as TryResolveFamilyForWindow, with a message about coding actions instead of
    /// windows.
    /// </summary>
    private bool TryResolveFamilyForCodingAction(string actionTitle, out string? familyToUse)
    {
        bool allowed = TryResolveFamilyForWindow(actionTitle, out _, out var forcedFamilyOverride, out familyToUse);
        _forcedFamilyOverride = forcedFamilyOverride;

        if (allowed)
            return true;

        ThemedMessageBox.Show(
            this,
            $"Действие \"{actionTitle}\" доступно только после идентификации блока 1C0/1J0.\n\nЛибо включите debug и явно выберите family.",
            actionTitle,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private static string QuoteIfNeeded(string path)
    {
        return path.Contains(' ') ? "\"" + path + "\"" : path;
    }
    private void OpenDump_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new OpenFileDialog
            {
                Filter = "BIN dump (*.bin)|*.bin",
                Title = "Open dump (.bin)",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dlg.ShowDialog(this) != true)
                return;

            string path = dlg.FileName;
            var win = new Modules.Comfort.Windows.DumpEditor.DumpEditorWindow(path);
            win.Owner = this;
            win.Show();
            LogAction("UI", $"Open dump editor: {path}");
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, ex.Message, "Open dump", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Запись в журнал действий: список в окне (не больше MaxActions строк) и файл журнала.
    /// </summary>
    private void LogAction(string area, string message)
    {
        // Every entry is stamped with local time, giving lines like "[12:34:56] [UI] message".
        string ts = DateTime.Now.ToString("HH:mm:ss");
        string line = $"[{ts}] [{area}] {message}";

        // Dispatcher.Invoke lets callers on other threads log while the bound collection is
        // changed only on the UI thread; the newest entry goes on top and the list is trimmed to
        // MaxActions.
        Dispatcher.Invoke(() =>
        {
            _recentActions.Insert(0, line);
            while (_recentActions.Count > MaxActions)
                _recentActions.RemoveAt(_recentActions.Count - 1);
        });

        // The file gets every line, including those already trimmed from the on-screen list.
        AppendLogToFile(line);
    }
    private void DebugLog(string area, string message, params object[] args)
    {
        // A no-op unless debug is on; arguments are formatted only when given, and the area gets a
        // "DBG:" prefix.
        if (!_debugEnabled) return;
        string msg = args == null || args.Length == 0 ? message : string.Format(message, args);
        LogAction("DBG:" + area, msg);
    }
    /// <summary>
    /// Безопасно парсит bool из:
    /// - bool
    /// - string ("True"/"False")
    /// </summary>
    private static bool TryGetBool(object? value, out bool result)
    {
        // Any other type, null included, returns false with result false, so the caller moves on
        // to its next source.
        if (value is bool b)
        {
            result = b;
            return true;
        }

        if (value is string s && bool.TryParse(s, out var parsed))
        {
            result = parsed;
            return true;
        }

        result = false;
        return false;
    }

    /// <summary>
    /// Загружает признак debug режима из настроек.
    /// Сначала пытается прочитать AppSettings.DebugEnabled (через reflection).
    /// Если свойства нет — пробует Application.Current.Properties["DebugEnabled"].
    /// При любой ошибке — false.
    /// </summary>
    private bool GetPersistedDebugEnabled()
    {
        // 1) SettingsStore (через рефлексию)
        try
        {
            var settings = SettingsStore.Current;
            // The property is looked up by name at run time, so this compiles and works whether or
            // not the settings type has it.
            var prop = settings.GetType().GetProperty(
                "DebugEnabled",
                BindingFlags.Instance | BindingFlags.Public);

            if (prop != null && prop.CanRead)
            {
                var value = prop.GetValue(settings);
                // A value that does not convert to bool falls through to the
                // application-properties fallback.
                if (TryGetBool(value, out var b))
                    return b;
            }
        }
        catch
        {
            // ignore
        }

        // 2) Fallback: Application.Current.Properties
        try
        {
            if (Application.Current?.Properties?.Contains("DebugEnabled") == true)
            {
                var v = Application.Current!.Properties["DebugEnabled"];
                if (TryGetBool(v, out var b))
                    return b;
            }
        }
        catch
        {
            // ignore
        }

        return false;
    }

    /// <summary>
    /// Сохраняет признак debug режима:
    /// - в AppSettings.DebugEnabled через SettingsStore (если свойство существует)
    /// - fallback в Application.Current.Properties
    /// </summary>
    private void PersistDebugEnabled(bool enabled)
    {
        // 1) SettingsStore
        try
        {
            var settings = SettingsStore.Current;

            var prop = settings.GetType().GetProperty(
                "DebugEnabled",
                BindingFlags.Instance | BindingFlags.Public);

            // Writes only when the property exists, is writable and is bool, then saves and
            // returns; the in-memory application properties are used only when it does not.
            if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
            {
                prop.SetValue(settings, enabled);
                SettingsStore.Save();
                return;
            }
        }
        catch
        {
            // ignore
        }

        // 2) Fallback: Application.Current.Properties
        try
        {
            if (Application.Current?.Properties != null)
            {
                Application.Current.Properties["DebugEnabled"] = enabled;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Caps long command output for the log. Example: a 10000-character text with a limit of 8000
    /// keeps the first 8000 and adds a marker; null or empty gives "".
    /// </summary>
    private static string Truncate(string s, int maxChars)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Length <= maxChars) return s;
        return s.Substring(0, maxChars) + "\n…(truncated)…";
    }

    /// <summary>
    /// Captures theme, language, port and baud so the settings dialog's effect can be logged as
    /// before and after values.
    /// </summary>
    private SettingsSnapshot SnapshotSettings()
        => new SettingsSnapshot(SettingsStore.Current.Theme ?? "", SettingsStore.Current.Language ?? "", ConnectionSettings.Port, ConnectionSettings.Baud);

    private string GetDefaultLogsDir()
    {
        return Path.Combine(AppContext.BaseDirectory, "logs");
    }

    /// <summary>
    /// A blank setting gives the default logs folder under the app directory, a relative one is
    /// resolved against the app directory, and an absolute one is used as is. Example: "mylogs"
    /// becomes the full path of mylogs next to the executable.
    /// </summary>
    private string GetLogsDir()
    {
        var dir = SettingsStore.Current.LogsDirectory;
        if (string.IsNullOrWhiteSpace(dir))
            return GetDefaultLogsDir();

        if (!Path.IsPathRooted(dir))
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, dir));

        return dir;
    }

    private string GetLogFilePath() => ActionLogFile.GetPath(GetLogsDir());
    private int GetLogMaxBytes() => ActionLogFile.MaxBytes;
    private bool IsFileLoggingEnabled() => ActionLogFile.IsEnabled;

    private void AppendLogToFile(string line)
        => ActionLogFile.Append(GetLogsDir(), line);

    private void ClearActions_Click(object sender, RoutedEventArgs e)
    {
        _recentActions.Clear();
        LogT("UI", "log.ui.cleared");
        DebugLog("UI", "Click: ClearActions");
    }

    /// <summary>
    /// Unknown family gives "", which the profile code treats as no family.
    /// </summary>
    private string FamilyText()
    {
        return _moduleFamily switch
        {
            CcmFamily.CCM_1C0 => "1C0",
            CcmFamily.CCM_1J0 => "1J0",
            _ => ""
        };
    }
    /// <summary>
    /// Переключает светлую/тёмную тему.
    /// Меняем только словарь темы (Theme.Light/Theme.Dark), сохраняя остальные ресурсы.
    /// </summary>
    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // The full dictionary path is saved as the theme, which startup code passes to ApplyTheme
        // unchanged.
        _isDark = !_isDark;

        string prev = SettingsStore.Current.Theme;
        string next = _isDark ? "Themes/Theme.Dark.xaml" : "Themes/Theme.Light.xaml";

        ApplyTheme(next);

        SettingsStore.Current.Theme = next;
        SettingsStore.Save();

        // The info block names the theme, and the status block looks up LED styles from the new
        // dictionary.
        UpdateInfoBlock();
        UpdateStatusBlock();

        LogT("Theme", _isDark ? "log.theme.dark" : "log.theme.light");
        DebugLog("Theme", $"Theme changed: {prev} -> {next}");
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        var win = new Comfort.Windows.LanguagePickerWindow(LocalizationManager.Instance.CurrentLanguageCode)
        {
            Owner = this
        };
        if (win.ShowDialog() == true && !string.IsNullOrWhiteSpace(win.SelectedLanguageCode))
            ApplyLanguage(win.SelectedLanguageCode);
    }

    private void ApplyLanguage(string lang)
    {
        // A blank code falls back to "ru".
        if (string.IsNullOrWhiteSpace(lang))
            lang = "ru";

        string prev = SettingsStore.Current.Language;
        // Sets the UI language before saving it, then rebuilds the text blocks that are filled in
        // code rather than bound.
        LocalizationManager.Instance.SetLanguage(lang, App.LangDir);
        SettingsStore.Current.Language = lang;
        SettingsStore.Save();

        UpdateInfoBlock();
        UpdateStatusBlock();

        // Display name only for the log line; unknown codes are shown as the code itself.
        string langLine = lang switch
        {
            "ru" => "Русский",
            "en" => "English",
            _ => lang
        };
        LogT("Lang", "log.lang.changed", langLine);
        DebugLog("Lang", $"Language changed: {prev} -> {lang}");
    }

    /// <summary>
    /// Swaps only the theme dictionary: the first merged dictionary whose source starts with
    /// "Themes/Theme." is removed and the new one added, so other merged resources stay. Resource
    /// references pick up the new values; without an Application it does nothing.
    /// </summary>
    private static void ApplyTheme(string source)
    {
        var app = Application.Current;
        if (app == null) return;

        var merged = app.Resources.MergedDictionaries;

        // удаляем текущую тему
        var existing = merged.FirstOrDefault(d =>
            d.Source != null &&
            d.Source.OriginalString.StartsWith("Themes/Theme.", StringComparison.OrdinalIgnoreCase));

        if (existing != null)
            merged.Remove(existing);

        // добавляем новую
        merged.Add(new ResourceDictionary
        {
            Source = new Uri(source, UriKind.Relative)
        });
    }


    /// <summary>
    /// Checks for an update once the window has loaded. The update is registered with UpdateManager
    /// whenever one exists, but the install button, progress handlers and automatic download only
    /// appear after unlock, while the banner is shown either way. Any failure is swallowed.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            var info = await UpdateChecker.CheckAsync();
            if (info == null) return;

            UpdateManager.SetAvailableUpdate(info);

            // уведомление об обновлении — только после разблокировки
            if (HiddenFeatureAccess.IsUnlocked(SettingsStore.Current))
            {
                var btnPrefix = UpdateManager.IsReadyToInstall
                    ? "⬆ Установить"
                    : "⬆ Обновление";

                UpdateAvailableBtn.Content = $"{btnPrefix} {info.Version}";
                UpdateAvailableBtn.Visibility = Visibility.Visible;

                // These handlers can be called off the UI thread, so both marshal their work
                // through the Dispatcher.
                UpdateManager.ProgressChanged += OnUpdateProgress;
                UpdateManager.DownloadCompleted += OnUpdateDownloadCompleted;

                // Downloads in the background only when automatic updates are on; otherwise the
                // user starts it from the update window.
                if (SettingsStore.Current.AutoUpdate)
                    UpdateManager.StartDownloadInBackground(info);
            }

            UpdateBannerText.Text = string.Format(T("update.banner", "Доступно обновление {0}"), info.Version);
            if (!string.IsNullOrWhiteSpace(info.Notes))
            {
                UpdateNotesText.Text = info.Notes;
                UpdateExpandBtn.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateExpandBtn.Visibility = Visibility.Collapsed;
            }
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch { }
    }

    private static string T(string key, string fallback = "")
        => LocalizationManager.Instance.T(key, fallback);

    /// <summary>
    /// Progress is shown as a whole percent. Example: 42.7 is displayed as 43.
    /// </summary>
    private void OnUpdateProgress(double pct)
    {
        Dispatcher.InvokeAsync(() =>
            UpdateAvailableBtn.Content =
                string.Format(T("update.progress", "⬆ Обновление {0:F0}%"), pct));
    }

    private void OnUpdateDownloadCompleted()
    {
        Dispatcher.InvokeAsync(() =>
        {
            var ver = UpdateManager.AvailableUpdate?.Version ?? "";
            UpdateAvailableBtn.Content = string.Format(T("update.installBtn", "⬆ Установить {0}"), ver);
            // With automatic updates the install is deferred to exit; the Closed handler then
            // launches the updater unless the mode is being switched.
            if (SettingsStore.Current.AutoUpdate)
                UpdateManager.DeferInstallOnExit();
        });
    }

    private void UpdateAvailableBtn_Click(object sender, RoutedEventArgs e)
    {
        var info = UpdateManager.AvailableUpdate;
        if (info == null) return;

        var win = new Windows.UpdateWindow(info) { Owner = this };
        win.ShowDialog();

        // The update window may have finished the download, so the button label is refreshed from
        // the manager's state afterwards.
        if (UpdateManager.IsReadyToInstall)
        {
            UpdateAvailableBtn.Content =
                string.Format(T("update.installBtn", "⬆ Установить {0}"), info.Version);
        }
    }

    private void UpdateExpand_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the notes panel and flips the button text between expand and collapse.
        bool open = UpdateNotesPanel.Visibility == Visibility.Visible;
        UpdateNotesPanel.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        UpdateExpandBtn.Content = open
            ? T("update.details", "▼ Подробнее")
            : T("update.collapse",  "▲ Свернуть");
    }

    private void UpdateDismiss_Click(object sender, RoutedEventArgs e)
        => UpdateBanner.Visibility = Visibility.Collapsed;

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift + буквы копятся в буфер; набранное "VAG" показывает переключатель debug
        if ((e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != 0 && e.Key >= Key.A && e.Key <= Key.Z)
        {
            _vagBuffer += e.Key.ToString();
            if (_vagBuffer.Length > 3)
                _vagBuffer = _vagBuffer.Substring(_vagBuffer.Length - 3);

            if (_vagBuffer == "VAG")
            {
                if (DebugToggle != null)
                    DebugToggle.Visibility = Visibility.Visible;
                _vagBuffer = "";
            }
        }
        else
        {
            _vagBuffer = "";
        }
    }
    /// <summary>
    /// Applies, persists and logs the new debug state; LogAction is used instead of DebugLog so
    /// that switching debug off is logged too.
    /// </summary>
    private void DebugMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton tb) return;
        bool enabled = tb.IsChecked == true;
        _debugEnabled = enabled;
        // сохраняем состояние прямо здесь (и не зависим от DebugToggle_Checked)
        PersistDebugEnabled(enabled);
        LogAction("UI", "Debug " + (enabled ? "ON" : "OFF"));
        if (enabled)
        {
            DebugLog("UI", $"LogsDirectory={GetLogsDir()}");
            DebugLog("UI", $"LogFile={GetLogFilePath()}");
            DebugLog("UI", $"FileLoggingEnabled={IsFileLoggingEnabled()}; LogMaxBytes={GetLogMaxBytes()}");
        } 

        try
        {
            if (DebugToggle != null)
            {
                // Tooltip shows the currently active log paths
                DebugToggle.ToolTip = $"{LocalizationManager.Instance.T("top.debug.tip")}\n\nLogs: {GetLogsDir()}\nFile: {GetLogFilePath()}";
            }
        }
        catch
        {
            // ignore
        }
    }

    private void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        App.SwitchMode(this);
    }

    private sealed record SettingsSnapshot(string Theme, string Language, string Port, int Baud);

    /// <summary>
    /// Settings are snapshotted before and after the dialog whatever its result; the UI is
    /// refreshed only when the dialog returns true.
    /// </summary>
    private void AdvancedSettings_Click(object sender, RoutedEventArgs e)
    {
        DebugLog("UI", "Click: Advanced settings");
        var before = SnapshotSettings();

        var dlg = new Windows.AdvancedSettingsWindow
        {
            Owner = this
        };

        if (dlg.ShowDialog() == true)
        {
            UpdateInfoBlock();
            UpdateStatusBlock();
            UpdateProfilesNavVisibility();
        }

        var after = SnapshotSettings();

        DebugLog("Settings",
            $"AdvancedSettings applied. Theme: {before.Theme}->{after.Theme}; Lang: {before.Language}->{after.Language}; Port: {before.Port}->{after.Port}; Baud: {before.Baud}->{after.Baud}");
    }

    private void LicenseInfo_Click(object sender, RoutedEventArgs e)
    {
        DebugLog("UI", "Click: License info");

        var dlg = new Comfort.Windows.AboutProgramWindow
        {
            Owner = this
        };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Same gating as the comfort window; this window also gets the identified part number and door
    /// modules.
    /// </summary>
    private void EasyCcm_Click(object sender, RoutedEventArgs e)
    {
        CloseProfilesPanel();
        string windowTitle = LocalizationManager.Instance.T("nav.easyccm");
        if (!EnsureFamilyWindowAllowed(windowTitle, out var familyToUse, out var forcedFamilyOverride))
            return;

        bool autoRead = !_debugEnabled || forcedFamilyOverride == null;

        var w = new Modules.Comfort.Windows.EasyCcmWindow(
            familyToUse,
            _debugEnabled,
            forcedFamilyOverride,
            GetLogsDir(),
            autoRead,
            _activeSession,
            _ecuPartNo,
            _doorModules)
        {
            Owner = this
        };
        w.LogRequested += AppendLog;
        w.Show();

        AppendLog($"Open {windowTitle} window, family={familyToUse}, autoRead={autoRead}, override={forcedFamilyOverride ?? "AUTO"}, debug={_debugEnabled}, hasIdent={_hasIdent}");
    }

    /// <summary>
    /// Открывает окно «Чтение по адресу» на текущей сессии и с известными дверными блоками.
    /// </summary>
    private void ReadByAddress_Click(object sender, RoutedEventArgs e)
    {
        CloseProfilesPanel();
        string windowTitle = LocalizationManager.Instance.T("nav.readbyaddr");
        if (!EnsureFamilyWindowAllowed(windowTitle, out var familyToUse, out var forcedFamilyOverride))
            return;

        // Unlike the other family windows, no automatic-read flag is computed for this one.
        bool isDebug = _debugEnabled;
        var w = new Modules.Comfort.Windows.ReadByAddressWindow(familyToUse, isDebug, forcedFamilyOverride, GetLogsDir(), _activeSession, _doorModules)
        {
            Owner = this
        };
        w.LogRequested += AppendLog;
        w.Show();

        AppendLog($"Open {windowTitle} window, family={familyToUse}, override={forcedFamilyOverride ?? "AUTO"}, debug={isDebug}, hasIdent={_hasIdent}");
    }

    /// <summary>Блок состояния связи с блоком + краткая идентификация.</summary>
    private void UpdateStatusBlock()
    {
        // Port and baud are always refreshed; the connect button label depends only on whether a
        // persistent session is held, so without persistence it always offers connecting.
        StatusPortText.Text = $"{ConnectionSettings.Port} / {ConnectionSettings.Baud}";
        ConnectButton.Content = LocalizationManager.Instance.T(_activeSession != null ? "status.disconnect" : "status.connect");

        // The state shown follows _hasIdent, not whether a session object exists.
        if (!_hasIdent)
        {
            StatusStateText.Text = LocalizationManager.Instance.T("status.notconnected");
            StatusLed.Style = (Style)FindResource("App.Led.Off");
            StatusIdentText.Text = LocalizationManager.Instance.T("status.ident.none");
            return;
        }

        StatusStateText.Text = LocalizationManager.Instance.T("status.connected");
        StatusLed.Style = (Style)FindResource("App.Led.Ok");
        if (_hasIdent && !string.IsNullOrWhiteSpace(_ecuPartNo))
        {
            string partPretty = Comfort.Core.Kw1281.ComfortIdentParser.PrettyPartNo(_ecuPartNo);
            string variantPart = string.IsNullOrWhiteSpace(_ecuVariant) ? "" : " (" + _ecuVariant + ")";
            StatusIdentText.Text = partPretty + variantPart;
        }
        else
        {
            StatusIdentText.Text = LocalizationManager.Instance.T("status.ident.none");
        }
    }

    /// <summary>Развёрнутая карточка идентификации.</summary>
    private void UpdateIdentInfoCard()
    {
        var loc = LocalizationManager.Instance;

        // Without identification every field shows its "none" text; the door panel refresh still
        // runs and hides the panel.
        if (!_hasIdent || string.IsNullOrWhiteSpace(_ecuPartNo))
        {
            InfoPartNoText.Text = loc.T("ident.block.none");
            InfoComponentText.Text = loc.T("ident.component.none");
            InfoVariantText.Text = loc.T("ident.variant.none");
            InfoFamilyText.Text = loc.T("ident.family.none");
            InfoCodingText.Text = loc.T("ident.coding.none");
            InfoWscText.Text = loc.T("ident.wsc.none");
            RefreshDoorModulesUi();
            return;
        }

        string pretty = Comfort.Core.Kw1281.ComfortIdentParser.PrettyPartNo(_ecuPartNo);
        InfoPartNoText.Text = string.Format(loc.T("ident.block.value"), pretty);

        string component = string.IsNullOrWhiteSpace(_ecuComponent) ? "—" : _ecuComponent.Trim();
        InfoComponentText.Text = string.Format(loc.T("ident.component.value"), component);

        string variant = "—";
        // Variant and revision are combined into one field. Example: variant "ABC" with an empty
        // revision shows "ABC"; both empty shows "—".
        if (!string.IsNullOrWhiteSpace(_ecuVariant) || !string.IsNullOrWhiteSpace(_ecuRevision))
            variant = (_ecuVariant + " " + _ecuRevision).Trim();
        InfoVariantText.Text = string.Format(loc.T("ident.variant.value"), variant);

        string fam = _moduleFamily == CcmFamily.CCM_1C0 ? "1C0" :
                     _moduleFamily == CcmFamily.CCM_1J0 ? "1J0" : "—";
        InfoFamilyText.Text = string.Format(loc.T("ident.family.value"), fam);

        InfoCodingText.Text = string.Format(loc.T("ident.coding.value"), string.IsNullOrWhiteSpace(_ecuCoding) ? "—" : _ecuCoding);
        InfoWscText.Text = string.Format(loc.T("ident.wsc.value"), string.IsNullOrWhiteSpace(_ecuWsc) ? "—" : _ecuWsc);
        RefreshDoorModulesUi();
    }

    private void ParseIdent(string stdout, string stderr)
    {
        // Every ident field and the family are overwritten, blanks included, so data from an
        // earlier parse never survives a new one.
        var parsed = Comfort.Core.Kw1281.ComfortIdentParser.Parse(stdout, stderr);

        _ecuPartNo = parsed.PartNo;
        _ecuAddrOrType = parsed.AddrOrType;
        _ecuComponent = parsed.Component;
        _ecuVariant = parsed.Variant;
        _ecuRevision = parsed.Revision;
        _ecuRawLine = parsed.RawLine;
        _ecuCoding = parsed.Coding;
        _ecuWsc = parsed.WorkshopCode;
        _identLines = parsed.IdentLines.ToList();

        _moduleFamily = parsed.Family;

        _identSummary = BuildIdentSummary();
    }

    /// <summary>
    /// Builds a multi-line text: part number with component, variant and revision; then coding and
    /// WSC; then at most two ident lines with a count of the rest; then the family if known.
    /// Example: five ident lines show the first two joined by " | " followed by " (+3)".
    /// </summary>
    private string BuildIdentSummary()
    {
        var lines = new List<string>();

        // Строка 1: партномер + компонент + вариант + ревизия
        if (!string.IsNullOrWhiteSpace(_ecuPartNo))
        {
            string partPretty = Comfort.Core.Kw1281.ComfortIdentParser.PrettyPartNo(_ecuPartNo);

            string comp = (_ecuComponent ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(_ecuVariant))
                comp = comp + " " + _ecuVariant;
            if (!string.IsNullOrWhiteSpace(_ecuRevision))
                comp = comp + " " + _ecuRevision;

            if (string.IsNullOrWhiteSpace(comp))
                lines.Add(partPretty);
            else
                lines.Add(partPretty + " — " + comp);
        }
        else if (!string.IsNullOrWhiteSpace(_ecuComponent))
        {
            lines.Add(_ecuComponent);
        }

        // Строка 2: кодировка + workshop code
        if (!string.IsNullOrWhiteSpace(_ecuCoding) || !string.IsNullOrWhiteSpace(_ecuWsc))
        {
            string c = string.IsNullOrWhiteSpace(_ecuCoding) ? "—" : _ecuCoding;
            string w = string.IsNullOrWhiteSpace(_ecuWsc) ? "—" : _ecuWsc;
            lines.Add($"Coding {c}, WSC {w}");
        }

        // Опционально: ещё строки ident (если есть)
        if (_identLines.Count > 0)
        {
            var show = _identLines.Take(2).ToList();
            int rest = _identLines.Count - show.Count;
            string extra = string.Join(" | ", show);
            if (rest > 0) extra += $" (+{rest})";
            lines.Add($"Ident: {extra}");
        }

        // The family line alone is not enough to produce a summary.
        if (lines.Count == 0)
            return LocalizationManager.Instance.T("status.ident.none");

        // Family добавим в связку только если уже определили
        if (_moduleFamily != CcmFamily.Unknown)
        {
            string fam = _moduleFamily == CcmFamily.CCM_1C0 ? "1C0" : "1J0";
            lines.Add("Family: " + fam);
        }

        // Возвращаем многострочную строку.
        return string.Join("\n", lines);
    }

    private static string BuildIdentArgs()
        => "46 IDENT";

    private static string MakeIdentSummary(string stdout, string stderr)
    {
        // Первые 6 непустых строк stdout (или stderr, если stdout пуст) в одну строку.
        string s = (stdout ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
            s = (stderr ?? "").Trim();

        if (string.IsNullOrWhiteSpace(s))
            return "—";

        var lines = s
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Take(6)
            .ToArray();

        return string.Join(" | ", lines);
    }

    /// <summary>Блок «Информация» — версия/язык/тема (+ карточка идентификации).</summary>
    private void UpdateInfoBlock()
    {
        // A blank language setting is shown as "ru", matching ApplyLanguage's fallback; the
        // profile label and ident card are refreshed as part of this block.
        var loc = LocalizationManager.Instance;
        string ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "—";

        string lang = SettingsStore.Current.Language;
        if (string.IsNullOrWhiteSpace(lang)) lang = "ru";

        string theme = _isDark ? loc.T("theme.dark") : loc.T("theme.light");

        InfoVersionText.Text = string.Format(loc.T("info.version"), ver);
        InfoLanguageText.Text = string.Format(loc.T("info.language"), lang);
        UpdateActiveProfileDisplay();
        InfoThemeText.Text = string.Format(loc.T("info.theme"), theme);

        UpdateIdentInfoCard();
    }

    private void DebugToggle_Checked(object sender, RoutedEventArgs e)
    {
    }

    private static string BuildCommandLineForLog(string exe, string args)
    {
        string Q(string s) => s.Contains(' ') ? "\"" + s + "\"" : s;
        return Q(exe) + " " + args;
    }

    /// <summary>
    /// Ищет «WriteEeprom failed» в выводе команды записи.
    /// </summary>
    private static bool HasWriteEepromFailure(string stdout, string stderr)
        => (stdout + "\n" + stderr).IndexOf("WriteEeprom failed", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Called from the constructor before ActionsList is bound, so the loaded lines appear in the
    /// order the log file returns them.
    /// </summary>
    private void LoadRecentLogFromFile()
    {
        foreach (var line in ActionLogFile.ReadRecent(GetLogsDir()))
            _recentActions.Add(line);
    }

    private static IEnumerable<string> SplitLogLines(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
                continue;

            yield return trimmed;
        }
    }

    private static bool IsLicensed()
        => HiddenFeatureAccess.IsUnlocked(SettingsStore.Current);

    /// <summary>
    /// Shows or hides the profiles navigation by licence and closes an open profiles panel when the
    /// licence is gone; run after load and after the settings dialog.
    /// </summary>
    private void UpdateProfilesNavVisibility()
    {
        var vis = IsLicensed() ? Visibility.Visible : Visibility.Collapsed;
        ProfilesNavButton.Visibility   = vis;
        ProfilesNavSeparator.Visibility = vis;
        if (!IsLicensed() && _profilesPanelOpen)
        {
            _profilesPanelOpen = false;
            ProfilesPanelGrid.Visibility = Visibility.Collapsed;
            DashboardPanel.Visibility    = Visibility.Visible;
        }
        DebugLog("Profiles", $"Nav visibility updated: licensed={IsLicensed()}");
    }

    /// <summary>
    /// Each open reloads the list from the store, which also clears the selection and hides the
    /// detail form.
    /// </summary>
    private void Profiles_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLicensed()) return;
        _profilesPanelOpen = !_profilesPanelOpen;
        if (_profilesPanelOpen)
        {
            DashboardPanel.Visibility   = Visibility.Collapsed;
            ProfilesPanelGrid.Visibility = Visibility.Visible;
            ProfilesRefreshList();
            DebugLog("Profiles", $"Profiles panel opened. Dir={ProfilesStore.ProfilesDir}");
        }
        else
        {
            ProfilesPanelGrid.Visibility = Visibility.Collapsed;
            DashboardPanel.Visibility    = Visibility.Visible;
        }
    }

    // ---- Profiles list ----

    private void ProfilesRefreshList()
    {
        // Resets the selection and _currentProfile; _activeProfile is kept, so the active label
        // survives a reload. Setting SelectedItem to null fires SelectionChanged, which ignores
        // anything that is not a profile.
        _profiles.Clear();
        foreach (var p in ProfilesStore.LoadAll())
            _profiles.Add(p);

        ProfilesList.ItemsSource      = _profiles;
        ProfilesList.SelectedItem     = null;
        ProfileSelectHint.Visibility  = Visibility.Visible;
        ProfileDetailForm.Visibility  = Visibility.Collapsed;
        ProfileActionButtons.Visibility = Visibility.Collapsed;
        if (CodingSectionGrid != null) CodingSectionGrid.Visibility = Visibility.Collapsed;
        if (ProfileApplyCodingButton != null) ProfileApplyCodingButton.Visibility = Visibility.Collapsed;
        _codingRows.Clear();
        _currentProfile = null;
    }

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProfilesList.SelectedItem is CarProfile p)
        {
            // Selecting a profile both puts it in the editor and makes it the active one passed to
            // other windows.
            _currentProfile = p;
            // Выбор профиля в списке сразу делает его активным.
            _activeProfile  = p;
            ProfileFillForm(p);
            ProfileSelectHint.Visibility     = Visibility.Collapsed;
            ProfileDetailForm.Visibility     = Visibility.Visible;
            ProfileActionButtons.Visibility  = Visibility.Visible;
            UpdateActiveProfileDisplay();
        }
    }

    private void ProfileFillForm(CarProfile p)
    {
        ProfileNameBox.Text      = p.Name;
        ProfilePartNoBox.Text    = p.PartNo;
        ProfileFamilyBox.Text    = p.Family;
        ProfileComponentBox.Text = p.Component;
        ProfileCodingBox.Text    = p.Coding;
        ProfileWscBox.Text       = p.Wsc;
        ProfileNotesBox.Text     = p.Notes;
        RefreshCodingGrid(p);
    }

    private void ProfileReadForm(CarProfile p)
    {
        p.Name      = ProfileNameBox.Text.Trim();
        p.PartNo    = ProfilePartNoBox.Text.Trim();
        p.Family    = ProfileFamilyBox.Text.Trim();
        p.Component = ProfileComponentBox.Text.Trim();
        p.Coding    = ProfileCodingBox.Text.Trim();
        p.Wsc       = ProfileWscBox.Text.Trim();
        p.Notes     = ProfileNotesBox.Text.Trim();
    }

    /// <summary>
    /// A new profile is pre-filled from the current identification when there is one, saved at
    /// once, and selected again by Id after the list reload.
    /// </summary>
    private void ProfileNew_Click(object sender, RoutedEventArgs e)
    {
        var loc = LocalizationManager.Instance;
        var p = new CarProfile();
        if (_hasIdent && !string.IsNullOrWhiteSpace(_ecuPartNo))
        {
            // Перенос параметров текущей идентификации в новый профиль:
            // PartNo, Family (1C0/1J0), Component, Variant/Revision и Coding/WSC.
            p.Name      = _ecuPartNo;
            p.PartNo    = _ecuPartNo;
            p.Family    = FamilyText();
            p.Component = _ecuComponent;
            p.Variant   = _ecuVariant;
            p.Revision  = _ecuRevision;
            p.Coding    = _ecuCoding;
            p.Wsc       = _ecuWsc;
            DebugLog("Profiles", $"New profile pre-filled from ident: PartNo={_ecuPartNo}; Family={FamilyText()}");
        }
        else
        {
            p.Name = "New profile";
        }
        ProfilesStore.Save(p);
        ProfilesRefreshList();
        var found = _profiles.FirstOrDefault(x => x.Id == p.Id);
        if (found != null) ProfilesList.SelectedItem = found;
        LogAction("Profiles", string.Format(loc.T("profiles.created"), p.Name));
        DebugLog("Profiles", $"New profile created: Id={p.Id}");
    }

    /// <summary>
    /// Подставляет в профиль PartNo, Family, Component, Variant/Revision и Coding/WSC
    /// из текущей идентификации — только если соответствующее поле профиля пустое.
    /// Возвращает true, если в профиль что-то подставлено.
    /// </summary>
    private bool FillProfileFromIdent(CarProfile p)
    {
        bool changed = false;

        // Fills a field only when the profile's field is blank and the ident value is not,
        // recording whether anything changed.
        void Set(Func<CarProfile, string> get, Action<CarProfile, string> set, string value)
        {
            if (string.IsNullOrWhiteSpace(get(p)) && !string.IsNullOrWhiteSpace(value))
            {
                set(p, value);
                changed = true;
            }
        }

        Set(x => x.PartNo,    (x, v) => x.PartNo = v,    _ecuPartNo);
        Set(x => x.Family,    (x, v) => x.Family = v,    FamilyText());
        Set(x => x.Component, (x, v) => x.Component = v, _ecuComponent);
        Set(x => x.Variant,   (x, v) => x.Variant = v,   _ecuVariant);
        Set(x => x.Revision,  (x, v) => x.Revision = v,  _ecuRevision);
        Set(x => x.Coding,    (x, v) => x.Coding = v,    _ecuCoding);
        Set(x => x.Wsc,       (x, v) => x.Wsc = v,       _ecuWsc);

        return changed;
    }

    /// <summary>
    /// Возвращает семейство профиля; если оно не задано, а текущая идентификация
    /// знает семейство, догружает недостающие поля профиля из неё.
    /// </summary>
    private string ResolveProfileFamily(CarProfile profile)
    {
        // Normalises the stored family. Example: " 1c0 " becomes "1C0" and is returned at once.
        string profileFamily = profile.Family?.Trim().ToUpperInvariant() ?? "";
        if (profileFamily is "1C0" or "1J0")
            return profileFamily;

        string identFamily = FamilyText();
        // Without identification or a known ident family, the profile's own value is returned
        // unchanged and the caller rejects it.
        if (!_hasIdent || identFamily is not ("1C0" or "1J0"))
            return profileFamily;

        if (FillProfileFromIdent(profile))
        {
            ProfilesStore.Save(profile);
            ProfileFillForm(profile);
            // Reloading the list clears the selection and _currentProfile, so the profile is
            // selected again, which sets _currentProfile through SelectionChanged.
            ProfilesRefreshList();
            var found = _profiles.FirstOrDefault(x => x.Id == profile.Id);
            if (found != null) ProfilesList.SelectedItem = found;
            if (_activeProfile?.Id == profile.Id)
                _activeProfile = profile;
            LogAction("Profiles", string.Format(
                LocalizationManager.Instance.T("profiles.filled_from_ident", "Profile «{0}» filled from identification: {1}, family {2}."),
                profile.Name, _ecuPartNo, identFamily));
            DebugLog("Profiles", $"Profile filled from ident: Id={profile.Id}; PartNo={_ecuPartNo}; Family={identFamily}");
        }

        // Re-read after the fill. Example: a profile family of "XYZ" is not blank, so the fill
        // leaves it, "XYZ" is returned and the caller shows its no-family warning.
        return profile.Family?.Trim().ToUpperInvariant() ?? "";
    }

    private void ProfileDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProfile == null) return;
        var loc = LocalizationManager.Instance;
        string msg = string.Format(loc.T("profiles.confirm_delete"), _currentProfile.Name);
        if (ThemedMessageBox.Show(this, msg,
            loc.T("profiles.title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The debug line must stay before ProfilesRefreshList, which sets _currentProfile to null.
        ProfilesStore.Delete(_currentProfile);
        DebugLog("Profiles", $"Profile deleted: Id={_currentProfile.Id}; Name={_currentProfile.Name}");
        ProfilesRefreshList();
    }

    private void ProfileSave_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProfile == null) return;
        var loc = LocalizationManager.Instance;
        if (string.IsNullOrWhiteSpace(ProfileNameBox.Text))
        {
            ThemedMessageBox.Show(this, loc.T("profiles.name_empty"),
                loc.T("profiles.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ProfileReadForm(_currentProfile);
        ProfilesStore.Save(_currentProfile);
        // The Id is captured before the reload nulls _currentProfile; selecting the reloaded item
        // sets _currentProfile again.
        string savedId = _currentProfile.Id;
        ProfilesRefreshList();
        var found = _profiles.FirstOrDefault(x => x.Id == savedId);
        if (found != null) ProfilesList.SelectedItem = found;
        LogAction("Profiles", string.Format(loc.T("profiles.saved"), _currentProfile.Name));
    }

    private void ProfileFillFromIdent_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProfile == null) return;
        var loc = LocalizationManager.Instance;

        // Only the form is filled here; nothing is stored until Save is clicked.
        if (!_hasIdent && string.IsNullOrWhiteSpace(_ecuPartNo))
        {
            ThemedMessageBox.Show(this, loc.T("profiles.no_ident"),
                loc.T("profiles.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A name already typed is kept; only an empty name is replaced by the part number.
        ProfileNameBox.Text      = string.IsNullOrWhiteSpace(ProfileNameBox.Text) ? _ecuPartNo : ProfileNameBox.Text;
        ProfilePartNoBox.Text    = _ecuPartNo;
        ProfileFamilyBox.Text    = FamilyText();
        ProfileComponentBox.Text = _ecuComponent;
        ProfileCodingBox.Text    = _ecuCoding;
        ProfileWscBox.Text       = _ecuWsc;

        DebugLog("Profiles", $"Filled form from ident: PartNo={_ecuPartNo}; Family={FamilyText()}");
    }

    // ---- Active profile display ----

    private void UpdateActiveProfileDisplay()
    {
        // The active-profile line is shown only for licensed users.
        if (!IsLicensed())
        {
            InfoProfileText.Visibility = Visibility.Collapsed;
            return;
        }
        InfoProfileText.Visibility = Visibility.Visible;
        var loc    = LocalizationManager.Instance;
        string val = string.IsNullOrWhiteSpace(_activeProfile?.Name)
            ? loc.T("profiles.none_selected")
            : _activeProfile.Name;
        InfoProfileText.Text = string.Format(loc.T("profiles.active_label"), val);
    }

    /// <summary>
    /// Reads the EEPROM dump (reusing the persistent session or opening one), checks it is long
    /// enough for the profile's family, logs refused ranges, scans coding values and offers to
    /// apply them to the profile and to save the raw dump. The button stays disabled until the
    /// whole sequence ends.
    /// </summary>
    private async void ProfileReadCoding_Click(object sender, RoutedEventArgs e)
    {
        var L = LocalizationManager.Instance;
        if (!IsLicensed())
        {
            ThemedMessageBox.Show(this, L.T("profiles.read_coding.no_license"),
                L.T("profiles.read_coding"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_currentProfile == null)
        {
            ThemedMessageBox.Show(this, L.T("profiles.read_coding.no_profile"),
                L.T("profiles.read_coding"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string family = ResolveProfileFamily(_currentProfile);
        if (family is not ("1C0" or "1J0"))
        {
            ThemedMessageBox.Show(this, L.T("profiles.read_coding.no_family"),
                L.T("profiles.read_coding"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (ProfileReadCodingButton != null)
            ProfileReadCodingButton.IsEnabled = false;

        byte[] bytes;
        IReadOnlyList<CcmReadRange> refusedRanges;
        {
            using var cancellation = new CancellationTokenSource();
            var progress = new BusyProgressWindow(Comfort.Core.Localization.LocalizationManager.Instance.T("quick.ccm_dump.connecting", "Connecting to the comfort module..."))
            {
                Owner = this
            };
            progress.Closed += (_, _) => cancellation.Cancel();
            Kw1281Session? ownedSession = null;
            progress.Show();

            try
            {
                var activeDumpSession = _activeSession;
                if (activeDumpSession == null)
                {
                    ownedSession = await Kw1281Session.OpenAsync(GetPort(), GetBaud(), GetControllerAddress(), cancellation.Token);
                    ApplyDoorModules(ownedSession);
                    activeDumpSession = ownedSession;
                }
                var dumpProgress = new Progress<CcmDumpProgress>(value =>
                {
                    if (cancellation.IsCancellationRequested) return;
                    progress.SetMessage(string.Format(
                        Comfort.Core.Localization.LocalizationManager.Instance.T("quick.fast_ccm_dump.progress", "Reading EEPROM: {0}/{1} bytes..."),
                        value.CompletedBytes,
                        value.TotalBytes));
                });
                var result = await activeDumpSession.ReadCcmDumpAsync(
                    0,
                    20992,
                    skipRefusedRanges: true,
                    progress: dumpProgress,
                    cancellationToken: cancellation.Token);
                // Both locals are assigned only here; every catch returns, so the code after the
                // block sees real read results.
                bytes = result.Bytes;
                refusedRanges = result.RefusedRanges;
                LogAction("Profiles", $"Coding read: {result.Plan.BytesToRead} bytes in {result.Elapsed.TotalSeconds:F1}s; file={bytes.Length}; mapped={result.Plan.IsMapped}.");
            }
            catch (OperationCanceledException)
            {
                LogAction("Profiles", "Coding read cancelled.");
                if (ProfileReadCodingButton != null) ProfileReadCodingButton.IsEnabled = true;
                return;
            }
            catch (Exception readEx)
            {
                LogAction("Profiles", "Coding read failed: " + readEx);
                ThemedMessageBox.Show(this, string.Format(L.T("profiles.read_coding.error"), readEx.Message),
                    L.T("profiles.read_coding"), MessageBoxButton.OK, MessageBoxImage.Warning);
                if (ProfileReadCodingButton != null) ProfileReadCodingButton.IsEnabled = true;
                return;
            }
            finally
            {
                progress.Close();
                ownedSession?.Dispose();
            }
        }

        try
        {
            // Проверяем, что прочитанного дампа хватает для разбора кодировки этого семейства.
            int requiredLen = ProfileDumpScanner.RequiredLength(family);
            // A short dump cannot be scanned for this family; the message shows the required and
            // actual lengths.
            if (bytes.Length < requiredLen)
            {
                ThemedMessageBox.Show(this, string.Format(L.T("profiles.read_coding.dump_too_small"), requiredLen, bytes.Length),
                    L.T("profiles.read_coding"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Диапазоны, в чтении которых блок отказал, — неизвестны, а не «не используются».
            foreach (var refusedRange in refusedRanges)
            {
                // Each refused range is logged with its inclusive end and, when it belongs to a
                // door controller, that door. Example: address 0x0100 with length 16 logs
                // "0x0100..0x010F".
                string? door = CcmDumpPlan.DoorControllerForAddress(refusedRange.Address);
                LogAction("Profiles",
                    $"Not read (refused): 0x{refusedRange.Address:X4}..0x{refusedRange.Address + refusedRange.Length - 1:X4}" +
                    (door == null ? "." : $" (door module {door} not present)."));
            }
            // The scanner receives the refused ranges so values inside them are treated as
            // unknown.
            var scan = ProfileDumpScanner.Scan(bytes, refusedRanges, family);
            string msg = string.Format(L.T("profiles.read_coding.values_found"), family, scan.Report, _currentProfile.Name);
            var confirm = ThemedMessageBox.Show(this, msg, L.T("profiles.read_coding"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // The profile is changed, saved and its grid refreshed only on Yes; the active profile
            // is updated when it is the same one.
            if (confirm == MessageBoxResult.Yes)
            {
                ProfileDumpScanner.ApplyTo(_currentProfile, scan);
                ProfilesStore.Save(_currentProfile);
                RefreshCodingGrid(_currentProfile);
                if (_activeProfile?.Id == _currentProfile.Id)
                    _activeProfile = _currentProfile;
                LogAction("CCMreader", string.Format(L.T("profiles.read_coding.profile_updated"), _currentProfile.Name));
            }

            // Предлагаем сохранить прочитанный дамп (всегда, не только при новых значениях в профиле)
            var saveDump = ThemedMessageBox.Show(this, L.T("profiles.read_coding.save_dump"),
                L.T("profiles.read_coding.save_dump.title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (saveDump == MessageBoxResult.Yes)
            {
                string timeTag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Default name is the family in lower case, then "_dump_" and a yyyyMMdd_HHmmss
                // local-time stamp, with a .bin extension.
                string defName = family.ToLowerInvariant() + "_dump_" + timeTag + ".bin";
                var dlg = new SaveFileDialog
                {
                    Title = L.T("profiles.read_coding.save_dump.title"),
                    FileName = defName,
                    Filter = "Binary dump (*.bin)|*.bin|All files (*.*)|*.*",
                    DefaultExt = ".bin"
                };
                if (dlg.ShowDialog(this) == true)
                {
                    await File.WriteAllBytesAsync(dlg.FileName, bytes);
                    LogAction("Profiles", "Dump saved: " + dlg.FileName);
                }
            }

            LogAction("Profiles", L.T("profiles.read_coding.done"));
        }
        catch (Exception ex)
        {
            LogAction("Profiles", "Error: " + ex);
            ThemedMessageBox.Show(this, string.Format(L.T("profiles.read_coding.error"), ex.Message),
                L.T("profiles.read_coding"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (ProfileReadCodingButton != null)
                ProfileReadCodingButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Rebuilds the coding grid from the profile: hidden when there is no profile or no coding
    /// data, otherwise one row per coding set, with the two last byte columns shown only when the
    /// profile's capacity needs them.
    /// </summary>
    private void RefreshCodingGrid(CarProfile? p)
    {
        _codingRows.Clear();
        bool hasData = p?.CodingBytesAllSets.Count > 0 || p?.CodingBytes.Count > 0;
        if (p == null || !hasData)
        {
            if (CodingSectionGrid != null)
                CodingSectionGrid.Visibility = Visibility.Collapsed;
            if (ProfileApplyCodingButton != null)
                ProfileApplyCodingButton.Visibility = Visibility.Collapsed;
            return;
        }

        int capacity = ProfileCodingGrid.ResolveCapacity(p);

        // Column visibility follows capacity. Example: capacity 7 shows column 7 and hides column
        // 8; capacity 8 shows both. The grid must have at least nine columns for this to run.
        if (CodingGrid != null && CodingGrid.Columns.Count >= 9)
        {
            CodingGrid.Columns[7].Visibility = capacity > 6 ? Visibility.Visible : Visibility.Collapsed;
            CodingGrid.Columns[8].Visibility = capacity > 7 ? Visibility.Visible : Visibility.Collapsed;
        }

        var allSets = ProfileCodingGrid.BuildSets(p, capacity);
        for (int s = 0; s < allSets.Length; s++)
        {
            // Rows are numbered from 1 in their display name, while SetIndex keeps the zero-based
            // index.
            var vm = new CodingSetViewModel { SetName = $"Набор {s + 1}", SetIndex = s };
            for (int i = 0; i < capacity; i++)
            {
                // Negative entries mean no value, and their cells stay blank.
                if (allSets[s][i] >= 0)
                    vm.SetByte(i, (byte)allSets[s][i]);
            }
            _codingRows.Add(vm);
        }

        if (CodingGrid != null)
            CodingGrid.ItemsSource = _codingRows;

        if (CodingSectionGrid != null)
            CodingSectionGrid.Visibility = Visibility.Visible;
        if (ProfileApplyCodingButton != null)
            ProfileApplyCodingButton.Visibility = Visibility.Visible;
    }

    private void CodingGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (_currentProfile == null) return;
        // Просто сохраняем изменения — без автозаписи (запись выполняется отдельной кнопкой).
        // Callback срабатывает ДО фиксации значения в ViewModel, поэтому сохраняем
        // на следующей итерации Dispatcher'а, когда значение уже зафиксировано.
        Dispatcher.InvokeAsync(() =>
        {
            // Always saves a 3 by 8 grid: missing rows and blank or unparsable cells become -1.
            // Example: with two rows the third set is saved as eight -1 values.
            var grid = new int[3][]; // до 3 наборов
            for (int s = 0; s < 3; s++)
            {
                grid[s] = new int[8];
                for (int i = 0; i < 8; i++)
                    grid[s][i] = (s < _codingRows.Count && _codingRows[s].TryGetByte(i, out var b)) ? b : -1;
            }
            ProfileCodingGrid.SaveSets(_currentProfile, grid, 8);
        }, DispatcherPriority.Background);
    }

    private async void ProfileApplyCoding_Click(object sender, RoutedEventArgs e)
    {
        if (_currentProfile == null) return;
        var L = LocalizationManager.Instance;

        // Применяем только выбранную строку (набор) грида, а не всю сетку 1-3.
        var selected = CodingGrid?.SelectedItem as CodingSetViewModel
                       ?? (_codingRows.Count > 0 ? _codingRows[0] : null);

        // Built from the selected row. Example: cells "0E", blank, "3" give {0: 0x0E, 2: 0x03};
        // blank cells are skipped rather than written as zero.
        var codingToWrite = new Dictionary<int, byte>();
        if (selected != null)
        {
            for (int i = 0; i < 8; i++)
            {
                if (selected.TryGetByte(i, out byte b))
                    codingToWrite[i] = b;
            }
        }
        else
        {
            foreach (var kv in _currentProfile.CodingBytes)
                codingToWrite[kv.Key] = kv.Value;
        }

        if (codingToWrite.Count == 0)
        {
            ThemedMessageBox.Show(this, L.T("profiles.apply_coding.no_coding"),
                L.T("profiles.apply_coding"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string family = ResolveProfileFamily(_currentProfile);
        // The family is resolved, and possibly filled from identification, before any write is
        // planned.
        if (!CcmCodingDumpHelper.IsSupportedFamily(family))
        {
            ThemedMessageBox.Show(this, L.T("profiles.apply_coding.no_family"),
                L.T("profiles.apply_coding"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Раскладка записи по копиям кодировки — в CodingWritePlanner.
        var plan = CodingWritePlanner.Plan(family, codingToWrite, new Dictionary<int, byte>(), 7, null);
        string setName = selected != null ? selected.SetName : "Набор 1";

        // Подтверждение записи
        string bytesList = string.Join(", ", codingToWrite.OrderBy(kv => kv.Key)
            .Select(kv => $"Byte{kv.Key}=0x{kv.Value:X2}"));
        var confirm = ThemedMessageBox.Show(this,
            string.Format(L.T("profiles.apply_coding.confirm"), codingToWrite.Count, _currentProfile.Name, setName, bytesList),
            L.T("profiles.apply_coding"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        if (ProfileApplyCodingButton != null) ProfileApplyCodingButton.IsEnabled = false;

        var progress = new BusyProgressWindow(L.T("profiles.apply_coding.busy", "Запись кодировки..."))
        {
            Owner = this
        };
        progress.Show();

        try
        {
            // Acquired once for the whole plan, so every planned write runs over the same
            // connection.
            using var sessionLease = await ComfortSessionLease.AcquireAsync(_activeSession, CancellationToken.None);

            await CodingWritePlanner.RunAsync(
                plan,
                async (address, value) =>
                {
                    // Each planned write is one WriteEeprom command; success is reported to the
                    // planner as a zero exit code.
                    var (exitCode, _, _) = await RunKw1281Async($"WriteEeprom {address} {value}", sessionLease.Session);
                    return exitCode == 0;
                },
                (done, total) =>
                {
                    progress.SetMessage(string.Format(L.T("profiles.apply_coding.progress", "Запись кодировки... {0}/{1}"), done, total));
                    return Task.CompletedTask;
                });

            progress.Close();
                LogAction("Profiles", string.Format(L.T("profiles.apply_coding.done"), _currentProfile.Name, plan.Writes.Count));
            ThemedMessageBox.Show(this,
                        string.Format(L.T("profiles.apply_coding.done"), _currentProfile.Name, plan.Writes.Count),
                        L.T("profiles.apply_coding"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            progress.Close();
            LogAction("Profiles", "ApplyCoding error: " + ex.Message);
            ThemedMessageBox.Show(this, string.Format(L.T("profiles.apply_coding.error"), ex.Message),
                        L.T("profiles.apply_coding"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            progress.Close();
            if (ProfileApplyCodingButton != null) ProfileApplyCodingButton.IsEnabled = true;
        }
    }


    private void ProfileImport_Click(object sender, RoutedEventArgs e)
    {
        var L = LocalizationManager.Instance;
        var dlg = new OpenFileDialog
        {
            Title      = L.T("profiles.import"),
            Filter     = "Profile JSON (*.json)|*.json|All files (*.*)|*.*",
            DefaultExt = ".json",
            CheckFileExists = true
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The store reports whether a profile with the same Id already exists; the answer
            // below decides whether it is kept alongside or replaced.
            var (imported, alreadyExisted) = ProfilesStore.Import(dlg.FileName);
            if (alreadyExisted)
            {
                var conflict = ThemedMessageBox.Show(this,
                    string.Format(L.T("profiles.import.already_exists"), imported.Name),
                    L.T("profiles.import"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                // "No" keeps both copies by giving the import a new Id. Any other answer keeps the
                // Id and takes over the stored profile's file, so Save replaces it even under
                // another name.
                if (conflict == MessageBoxResult.No)
                    imported.Id = Guid.NewGuid().ToString("N");
                else
                    imported.CurrentFilePath = _profiles.FirstOrDefault(x => x.Id == imported.Id)?.CurrentFilePath;
            }
            // The profile is saved and then selected by Id after the list reload.
            ProfilesStore.Save(imported);
            ProfilesRefreshList();
            var found = _profiles.FirstOrDefault(x => x.Id == imported.Id);
            if (found != null) ProfilesList.SelectedItem = found;
            LogAction("Profiles", string.Format(L.T("profiles.import.imported"), imported.Name));
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, string.Format(L.T("profiles.import.error"), ex.Message),
                L.T("profiles.import"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    // ViewModel для строки в DataGrid
    
    /// <summary>Строка грида кодировки: набор из 8 байт, каждый — редактируемое hex-значение.</summary>
    private sealed class CodingSetViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Each of the eight byte cells is kept as text, so the user can type partial or empty
        /// values; B0 to B7 bind the grid columns.
        /// </summary>
        public string SetName { get; init; } = "";
        public int    SetIndex { get; init; }

        /// <summary>
        /// Fixed at eight cells whatever the profile's capacity; RefreshCodingGrid only fills
        /// indexes below capacity.
        /// </summary>
        private readonly string[] _vals = new string[8];

        public string B0 { get => _vals[0]; set { _vals[0] = value; Notify(); } }
        public string B1 { get => _vals[1]; set { _vals[1] = value; Notify(); } }
        public string B2 { get => _vals[2]; set { _vals[2] = value; Notify(); } }
        public string B3 { get => _vals[3]; set { _vals[3] = value; Notify(); } }
        public string B4 { get => _vals[4]; set { _vals[4] = value; Notify(); } }
        public string B5 { get => _vals[5]; set { _vals[5] = value; Notify(); } }
        public string B6 { get => _vals[6]; set { _vals[6] = value; Notify(); } }
        public string B7 { get => _vals[7]; set { _vals[7] = value; Notify(); } }

        // Устанавливает байт с ведущими нулями (для отображения)
        public void SetByte(int i, byte b) => _vals[i] = b.ToString("X2");
        
        // Пустое поле — нет значения; иначе значение читается как hex без префикса 0x
        // (ведущие нули отбрасываются), при неудаче — как десятичное число.
        public bool TryGetByte(int i, out byte b)
        {
            b = 0;
            string s = _vals[i];
            if (string.IsNullOrWhiteSpace(s))
                return false;
            // Парсим как hex без 0x префикса
            // 0E -> 0x0E
            // 000E -> 0x0E
            // 0 -> 0x00
            return byte.TryParse(s.TrimStart('0') == "" ? "0" : s.TrimStart('0'), NumberStyles.HexNumber, null, out b)
                || byte.TryParse(s, out b);
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the name of the B-property setter that called it, so the grid
        /// refreshes just that cell.
        /// </summary>
        private void Notify([CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
    }
}
