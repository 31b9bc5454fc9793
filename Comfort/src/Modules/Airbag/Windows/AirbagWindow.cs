/*
 * Hosts the airbag controller screen: it pulls an EEPROM dump from the controller or from a file
 * into memory, lets the user edit the coding, the workshop code and the equipment bytes inside
 * that in-memory array, and then saves it to disk or writes it back. All controller work goes
 * through AirbagRunner.RunAsync with command strings (ReadIdent, DumpEeprom, LoadEeprom,
 * ReadFaultCodes, ClearCrashData), and each result's exit code and output decide what the user
 * sees. LoadDumpState sets the dump bytes, the ident and the located equipment block together as
 * shared fields. RefreshUi then rebuilds button states and every displayed value from those
 * fields. The _busy flag, set through SetBusy around controller operations, disables the actions,
 * while _uiUpdating and _codingUiUpdating mute the change handlers whenever code, not the user,
 * fills the editors.
 */
using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.Core.Settings;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Comfort.Modules.Airbag.Windows;

public partial class AirbagWindow : Window
{
    /// <summary>
    /// Folder taken from settings and used three ways: as the target of dumps read from the
    /// controller, as the place for the temporary file handed to LoadEeprom, and as the action-log
    /// location. The constructor assigns it before any use, hence the null-forgiving initializer.
    /// </summary>
    private string _logsDir = null!;
    /// <summary>
    /// True only between SetBusy(true) and SetBusy(false) around controller operations. The click
    /// handlers return early while it is set, and RefreshUi disables the action buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while code fills the equipment preset combo or the three raw byte boxes, so
    /// PresetComboBox_SelectionChanged and RawByteTextBox_TextChanged ignore those programmatic
    /// changes instead of feeding them back into each other.
    /// </summary>
    private bool _uiUpdating;
    /// <summary>
    /// Same guard for the coding side. It stops CodingEditor_TextChanged and
    /// KnownCodingComboBox_SelectionChanged from reacting while code sets the coding text or the
    /// known-coding selection.
    /// </summary>
    private bool _codingUiUpdating;
    /// <summary>
    /// Controller description that drives the overview fields and the list of known coding presets.
    /// It comes from ReadIdent or, for a file, from the dump length. IdentifyControllerAsync
    /// replaces it even during a write, while the loaded bytes stay as they were.
    /// </summary>
    private AirbagIdentInfo? _currentIdent;
    /// <summary>
    /// The working dump. Coding and equipment edits are applied to this array, and nothing reaches
    /// disk or the controller until Save dump or Write dump is used. Null means no dump, and most
    /// editors are then disabled.
    /// </summary>
    private byte[]? _currentDumpBytes;
    /// <summary>
    /// File the dump was read from or last saved to. It is shown as the current dump and used in
    /// the "Dump loaded" status. Applying edits does not change it.
    /// </summary>
    private string? _currentDumpPath;
    /// <summary>
    /// Location of the repeated equipment sequence found in the dump, or null when none was found.
    /// Null together with known coding presets switches the Equipment tab into coding-based mode.
    /// </summary>
    private AirbagEquipmentBlock? _equipmentBlock;
    /// <summary>
    /// These three fields are shown to the user only once _crashDataStatusFromController is true.
    /// Until then GetCrashDataStatusText reports that the status is unknown, whatever the other two
    /// hold.
    /// </summary>
    private AirbagCrashDataStatus _currentCrashDataStatus;
    private string? _currentCrashDataStatusDetail;
    private bool _crashDataStatusFromController;
    /// <summary>
    /// Fault codes used for the hints line. Never null: SetFaultHints turns null into an empty
    /// array.
    /// </summary>
    private IReadOnlyList<string> _currentFaultHintCodes = Array.Empty<string>();
    private bool _faultHintsFromController;

    /// <summary>
    /// Raised by Log for every message. Exceptions thrown by subscribers are swallowed so the
    /// action-log file is still written.
    /// </summary>
    public event Action<string>? LogRequested;

    /// <summary>
    /// Refreshed by ResolveConnectionSettings. In this window the port, baud rate and address only
    /// appear in log lines; RunAsync is given just the command string and a line callback.
    /// </summary>
    public string Port { get; private set; } = "COM1";
    public int Baud { get; private set; } = 9600;
    public int ControllerAddress { get; private set; } = AirbagRunner.UiAddress;

    /// <summary>
    /// Order matters here. Controls must exist before texts and items are set. The logs directory
    /// is resolved before anything logs. The coding editor is filled before RefreshUi computes
    /// enablement and previews. With no dump loaded, every dump-dependent control ends up disabled.
    /// </summary>
    public AirbagWindow()
    {
        InitializeComponent();
        // Unless the app is only switching to another mode window, closing this window lets the
        // update manager start any deferred updater.
        Closed += (_, __) =>
        {
            Core.Diagnostics.AppTraceLogger.Trace("LIFECYCLE", "AirbagWindow closed.");
            if (!App.IsSwitchingMode)
                Core.Update.UpdateManager.LaunchUpdaterForDeferredExit();
        };
        // The update check runs after the window is shown. CheckForUpdateAsync catches its own
        // exceptions, so nothing escapes this async lambda.
        Loaded += async (_, __) => await CheckForUpdateAsync();

        _logsDir = GetLogsDirFromSettings();
        TryEnsureDirectory(_logsDir);

        ApplyTexts();
        ResolveConnectionSettings();
        // Before any dump is loaded the preset combo lists the equipment presets.
        // LoadEquipmentEditorFromDump later may swap this for coding presets.
        PresetComboBox.ItemsSource = AirbagDumpHelper.Presets.ToList();
        LoadKnownCodingPresets();
        LoadCodingEditorFromDump();
        RefreshUi();
        SetStatus(L("airbag.status.ready", "Ready. Read a dump or load one from disk."), showProgress: false);
    }

    /// <summary>
    /// Sets every visible label from the localization manager, with an English fallback per key. It
    /// is rerun after language, theme and settings changes so a new language takes effect without
    /// reopening the window.
    /// </summary>
    private void ApplyTexts()
    {
        Title = L("airbag.title", "Airbags");
        HeaderTextBlock.Text = L("airbag.header", "Airbags (15)");
        SubheaderTextBlock.Text = L("airbag.subheader", "Dump tools and equipment helper for the airbag controller.");
        SwitchModeButton.Content = L("top.back", "Back");
        SwitchModeButton.ToolTip = L("top.back.tip", "Choose another mode: comfort, airbags or instrument cluster");
        // The Back button is hidden entirely when the app does not allow switching modes.
        SwitchModeButton.Visibility = App.CanSwitchMode ? Visibility.Visible : Visibility.Collapsed;
        SettingsButton.Content = L("top.advanced", "Settings");
        ThemeButton.Content = L("top.theme", "Theme");
        LanguageButton.Content = L("top.lang", "Language");
        CloseButton.Content = L("common.close", "Close");
        OverviewTab.Header = L("airbag.tab.overview", "Overview");
        EquipmentTab.Header = L("airbag.tab.equipment", "Equipment");
        OverviewTitleTextBlock.Text = L("airbag.overview.title", "Overview");
        ControllerCardTitleTextBlock.Text = L("airbag.card.controller", "Controller");
        ControllerTypeLabelTextBlock.Text = L("airbag.info.type", "Type");
        PartNumberLabelTextBlock.Text = L("airbag.info.part_no", "Part No.");
        IndexLabelTextBlock.Text = L("airbag.info.index", "Index");
        SystemLabelTextBlock.Text = L("airbag.info.system", "System");
        CrashSensorLabelTextBlock.Text = L("airbag.info.crash_version", "Crash sensor");
        SoftwareVersionLabelTextBlock.Text = L("airbag.info.software", "Software");
        DumpSizeLabelTextBlock.Text = L("airbag.info.dump_size", "Dump size");
        CurrentDumpLabelTextBlock.Text = L("airbag.info.current_dump", "Current dump");
        CrashDataLabelTextBlock.Text = L("airbag.info.crash_data", "Crash data");
        FaultHintsLabelTextBlock.Text = L("airbag.info.fault_hints", "Fault hints");
        EquipmentStatusLabelTextBlock.Text = L("airbag.info.equipment_status", "Equipment block");
        CodingCardTitleTextBlock.Text = L("airbag.card.coding", "Module coding");
        KnownCodingLabelTextBlock.Text = L("airbag.info.known_coding", "Known coding");
        CodingLabelTextBlock.Text = L("airbag.info.coding", "Coding");
        WorkshopCodeLabelTextBlock.Text = L("airbag.info.workshop", "Workshop code");
        ApplyCodingButton.Content = L("airbag.coding.apply", "Apply to dump");
        HelpCardTitleTextBlock.Text = L("airbag.card.help", "Help");
        HelpToggleBtn.Content = L("update.details", "▼ Подробнее");
        WorkflowCardTitleTextBlock.Text = L("airbag.card.workflow", "Workflow");
        WorkflowStep1TextBlock.Text = L("airbag.workflow.1", "1. Read a dump from the controller or load an existing dump file.");
        WorkflowStep2TextBlock.Text = L("airbag.workflow.2", "2. The window scans the dump and finds the repeated equipment block automatically.");
        WorkflowStep3TextBlock.Text = L("airbag.workflow.3", "3. Adjust the equipment preset or raw bytes and save the modified dump.");
        WorkflowStep4TextBlock.Text = L("airbag.workflow.4", "4. Write the prepared dump back to the controller only after reviewing the size and controller type.");
        NotesCardTitleTextBlock.Text = L("airbag.card.notes", "Notes from the files");
        Notes1TextBlock.Text = L("airbag.notes.1", "Coding is stored in two bytes: convert HEX to DEC and divide by 2.");
        Notes2TextBlock.Text = L("airbag.notes.2", "Workshop code is stored in two bytes and is used as a DEC value.");
        Notes3TextBlock.Text = L("airbag.notes.3", "Equipment is stored as three identical triplets plus a checksum byte.");
        Notes4TextBlock.Text = L("airbag.notes.4", "Checksum is calculated as the sum of the first nine bytes of that sequence.");
        Notes5TextBlock.Text = L("airbag.notes.5", "Manual coding through function 07 is described only for a new control module.");
        Notes6TextBlock.Text = L("airbag.notes.6", "DTC 01044 means the controller is incorrectly coded. Check part number, index, and coding.");
        Notes7TextBlock.Text = L("airbag.notes.7", "DTC 01224 means the control module does not match the vehicle equipment.");
        Notes8TextBlock.Text = L("airbag.notes.8", "DTC 01226 and 01227 are crash-data records for side airbags. The manual notes they can only be reset a limited number of times.");
        EquipmentTitleTextBlock.Text = L("airbag.equipment.title", "Equipment");
        EquipmentHintTextBlock.Text = L("airbag.equipment.hint", "The helper searches the loaded dump for a repeated 3-byte equipment sequence and recalculates the checksum automatically.");
        PresetLabelTextBlock.Text = L("airbag.equipment.preset", "Known preset");
        RawBytesLabelTextBlock.Text = L("airbag.equipment.raw_bytes", "Raw bytes (HEX)");
        ReloadEquipmentButton.Content = L("airbag.equipment.reload", "Reload from dump");
        ApplyEquipmentButton.Content = L("airbag.equipment.apply", "Apply to dump");
        PreviewCardTitleTextBlock.Text = L("airbag.equipment.preview", "Preview");
        EquipmentOffsetLabelTextBlock.Text = L("airbag.equipment.offset", "Offset");
        EquipmentTripletLabelTextBlock.Text = L("airbag.equipment.triplet", "Triplet");
        EquipmentChecksumLabelTextBlock.Text = L("airbag.equipment.checksum", "Checksum");
        EquipmentSequenceLabelTextBlock.Text = L("airbag.equipment.sequence", "Repeated sequence");
        PreviewHintTextBlock.Text = L("airbag.equipment.preview_hint", "The window writes the same triplet three times and updates the checksum byte at the end.");
        ReadDumpButton.Content = L("airbag.action.read_dump", "Read dump");
        LoadDumpButton.Content = L("airbag.action.load_dump", "Load dump");
        SaveDumpButton.Content = L("airbag.action.save_dump", "Save dump");
        WriteDumpButton.Content = L("airbag.action.write_dump", "Write dump");
        ClearCrashButton.Content = L("airbag.action.clear_crash", "Clear Crash");
        UpdateAvailableBtn.ToolTip = L("update.banner.tooltip", "A new version is available");
        UpdateExpandBtn.Content = L("update.details", "▼ Подробнее");
    }

    /// <summary>
    /// Translation strings may hold the escape text backslash-n instead of real line breaks, and
    /// this converts them. The two-character CRLF escape is replaced first; if the single
    /// backslash-n were replaced first, a text like a\r\nb would keep a literal \r before the
    /// break.
    /// </summary>
    private static string L(string key, string fallback)
        => LocalizationManager.Instance.T(key, fallback).Replace(@"\r\n", "\r\n").Replace(@"\n", Environment.NewLine);

    /// <summary>
    /// Called before each controller operation and after each settings change, so edited settings
    /// apply without reopening the window. A baud rate of zero or less in settings falls back to
    /// 9600.
    /// </summary>
    private void ResolveConnectionSettings()
    {
        var cfg = SettingsStore.Current;
        Port = ConnectionSettings.Port;
        Baud = cfg.BaudRate > 0 ? cfg.BaudRate : 9600;
        ControllerAddress = AirbagRunner.UiAddress;
        _logsDir = GetLogsDirFromSettings();
        TryEnsureDirectory(_logsDir);
        Log($"Airbag settings resolved: Port={Port}, Baud={Baud}, Addr={ControllerAddress}, LogsDir={_logsDir}");
    }

    /// <summary>
    /// Used when no logs directory is configured: a logs folder next to the executable.
    /// </summary>
    private static string GetDefaultLogsDir() => Path.Combine(AppContext.BaseDirectory, "logs");

    /// <summary>
    /// A rooted path is used as is. A relative one is resolved against the application folder, so
    /// "mylogs" becomes &lt;base&gt;/mylogs, and an empty or whitespace value falls back to
    /// &lt;base&gt;/logs.
    /// </summary>
    private static string GetLogsDirFromSettings()
    {
        var configured = SettingsStore.Current.LogsDirectory;
        if (string.IsNullOrWhiteSpace(configured)) return GetDefaultLogsDir();
        return Path.IsPathRooted(configured) ? configured : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, configured));
    }

    /// <summary>
    /// Any failure to create the folder is ignored. A later dump or log write into it may then
    /// throw and is handled by that caller's catch.
    /// </summary>
    private static void TryEnsureDirectory(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path))
                Directory.CreateDirectory(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces the current theme with the given one. Only the first merged dictionary whose source
    /// starts with Themes/Theme. is removed before the new one is added. If none matches, the new
    /// dictionary is simply added. Without a running Application nothing happens.
    /// </summary>
    private static void ApplyTheme(string source)
    {
        var app = Application.Current;
        if (app is null) return;

        var merged = app.Resources.MergedDictionaries;
        var old = merged.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.StartsWith("Themes/Theme.", StringComparison.OrdinalIgnoreCase));
        if (old != null) merged.Remove(old);
        merged.Add(new ResourceDictionary { Source = new Uri(source, UriKind.Relative) });
    }

    /// <summary>
    /// A theme path containing "Light" switches to Dark, and anything else switches to Light. An
    /// unset theme counts as Dark, so the first click gives Light. Note that the
    /// LoadCodingEditorFromDump call reloads the coding boxes from the dump, which drops any coding
    /// text typed but not applied.
    /// </summary>
    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        var current = SettingsStore.Current.Theme ?? "Themes/Theme.Dark.xaml";
        var next = current.Contains("Light", StringComparison.OrdinalIgnoreCase)
            ? "Themes/Theme.Dark.xaml"
            : "Themes/Theme.Light.xaml";

        ApplyTheme(next);
        SettingsStore.Current.Theme = next;
        SettingsStore.Save();
        ApplyTexts();
        ResolveConnectionSettings();
        LoadCodingEditorFromDump();
        RefreshUi();
        RefreshStatusForCurrentState();
    }

    /// <summary>
    /// Chooses the idle status after a texts or settings refresh. While busy the running
    /// operation's status is left untouched. "Dump loaded" needs both bytes and a path, and
    /// otherwise the ready text is shown.
    /// </summary>
    private void RefreshStatusForCurrentState()
    {
        if (_busy) return;
        if (_currentDumpBytes != null && !string.IsNullOrWhiteSpace(_currentDumpPath))
        {
            SetStatus(string.Format(L("airbag.status.dump_loaded", "Dump loaded: {0}"), Path.GetFileName(_currentDumpPath)), showProgress: false);
            return;
        }
        SetStatus(L("airbag.status.ready", "Ready. Read a dump or load one from disk."), showProgress: false);
    }

    /// <summary>
    /// The picker starts on the current language. Only a confirmed, non-empty choice is applied.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        var picker = new global::Comfort.Windows.LanguagePickerWindow(LocalizationManager.Instance.CurrentLanguageCode)
        {
            Owner = this
        };

        if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedLanguageCode))
            ApplyLanguage(picker.SelectedLanguageCode!);
    }

    /// <summary>
    /// The language is switched in the manager and saved to settings before ApplyTexts, so the
    /// labels pick up the new strings. As with the theme, the coding boxes are reloaded from the
    /// dump.
    /// </summary>
    private void ApplyLanguage(string languageCode)
    {
        LocalizationManager.Instance.SetLanguage(languageCode, App.LangDir);
        SettingsStore.Current.Language = languageCode;
        SettingsStore.Save();
        ApplyTexts();
        ResolveConnectionSettings();
        LoadCodingEditorFromDump();
        RefreshUi();
        UpdatePreview();
        RefreshStatusForCurrentState();
    }

    private void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        App.SwitchMode(this);
    }

    /// <summary>
    /// Nothing is reloaded when the settings dialog is cancelled. After OK the saved theme is
    /// reapplied if one is set, then texts, connection values, coding editor and UI are refreshed,
    /// since any of them may depend on the changed settings.
    /// </summary>
    private void AdvancedSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new global::Comfort.Windows.AdvancedSettingsWindow
        {
            Owner = this
        };

        if (dlg.ShowDialog() != true)
            return;

        var theme = SettingsStore.Current.Theme;
        if (!string.IsNullOrWhiteSpace(theme))
            ApplyTheme(theme);

        ApplyTexts();
        ResolveConnectionSettings();
        LoadCodingEditorFromDump();
        RefreshUi();
        RefreshStatusForCurrentState();
    }

    /// <summary>
    /// Three modes. With showProgress false both bars are hidden. With a percent the determinate
    /// bar is shown, with the value clamped to 0..100, so 150 shows as 100 and -5 as 0. Otherwise
    /// the indeterminate busy bar is shown.
    /// </summary>
    private void SetStatus(string text, int? percent = null, bool showProgress = true)
    {
        StatusText.Text = text;

        if (!showProgress)
        {
            BusyStatusProgress.Visibility = Visibility.Collapsed;
            StatusProgress.Visibility = Visibility.Collapsed;
            return;
        }

        if (percent.HasValue)
        {
            BusyStatusProgress.Visibility = Visibility.Collapsed;
            StatusProgress.Visibility = Visibility.Visible;
            StatusProgress.IsIndeterminate = false;
            StatusProgress.Value = Math.Max(0, Math.Min(100, percent.Value));
        }
        else
        {
            StatusProgress.Visibility = Visibility.Collapsed;
            BusyStatusProgress.Visibility = Visibility.Visible;
            // Setting the flag false and then true makes it change even when it was already true.
            BusyStatusProgress.IsIndeterminate = false;
            BusyStatusProgress.IsIndeterminate = true;
        }
    }

    /// <summary>
    /// Each change of the busy flag goes through here so button enablement is recalculated at once.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshUi();
    }

    // ── Auto-update ───────────────────────────────────────────────────────────

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var info = await global::Comfort.Core.Update.UpdateChecker.CheckAsync();
            if (info == null) return;
            global::Comfort.Core.Update.UpdateManager.SetAvailableUpdate(info);

            if (global::Comfort.Core.Settings.HiddenFeatureAccess.IsUnlocked(global::Comfort.Core.Settings.SettingsStore.Current))
            {
                // The label depends on whether the update manager already has a downloaded package
                // ready to install.
                string btnLabel = global::Comfort.Core.Update.UpdateManager.IsReadyToInstall
                    ? L("update.installLabel", "⬆ Установить")
                    : L("update.updateLabel", "⬆ Обновление");
                UpdateAvailableBtn.Content = btnLabel + " " + info.Version;
                UpdateAvailableBtn.Visibility = Visibility.Visible;

                global::Comfort.Core.Update.UpdateManager.ProgressChanged         += OnUpdateProgress;
                global::Comfort.Core.Update.UpdateManager.DownloadCompleted       += OnUpdateDownloadCompleted;

                if (global::Comfort.Core.Settings.SettingsStore.Current.AutoUpdate)
                    global::Comfort.Core.Update.UpdateManager.StartDownloadInBackground(info);
            }

            UpdateBannerText.Text = string.Format(L("update.banner", "Доступно обновление {0}"), info.Version);
            if (!string.IsNullOrWhiteSpace(info.Notes))
            {
                UpdateNotesText.Text          = info.Notes;
                UpdateExpandBtn.Visibility    = Visibility.Visible;
            }
            else
            {
                UpdateExpandBtn.Visibility    = Visibility.Collapsed;
            }
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch { }
    }

    /// <summary>
    /// Moves the label change onto the window's dispatcher, so it works whichever thread raises the
    /// event. The percentage is shown with no decimals, so 42.6 shows as 43%.
    /// </summary>
    private void OnUpdateProgress(double pct)
    {
        Dispatcher.InvokeAsync(() =>
            UpdateAvailableBtn.Content = string.Format(L("update.progress", "⬆ Обновление {0:F0}%"), pct));
    }

    /// <summary>
    /// Runs on the dispatcher. The button turns into an install button for the available version.
    /// Installation is only deferred to exit when AutoUpdate is on.
    /// </summary>
    private void OnUpdateDownloadCompleted()
    {
        Dispatcher.InvokeAsync(() =>
        {
            var ver = global::Comfort.Core.Update.UpdateManager.AvailableUpdate?.Version ?? "";
            UpdateAvailableBtn.Content = string.Format(L("update.installBtn", "⬆ Установить {0}"), ver);
            // Install on exit if auto-update is enabled
            if (global::Comfort.Core.Settings.SettingsStore.Current.AutoUpdate)
                global::Comfort.Core.Update.UpdateManager.DeferInstallOnExit();
        });
    }

    /// <summary>
    /// Opens the update dialog for the stored update. Afterwards the button is relabelled if the
    /// dialog left a package ready to install.
    /// </summary>
    private void UpdateAvailableBtn_Click(object sender, RoutedEventArgs e)
    {
        var info = global::Comfort.Core.Update.UpdateManager.AvailableUpdate;
        if (info == null) return;
        var win = new global::Comfort.Windows.UpdateWindow(info) { Owner = this };
        win.ShowDialog();
        if (global::Comfort.Core.Update.UpdateManager.IsReadyToInstall)
            UpdateAvailableBtn.Content = string.Format(L("update.installBtn", "⬆ Установить {0}"), info.Version);
    }

    /// <summary>
    /// Toggles the release-notes panel and swaps the button between its expand and collapse labels.
    /// </summary>
    private void UpdateExpand_Click(object sender, RoutedEventArgs e)
    {
        bool expanded = UpdateNotesPanel.Visibility == Visibility.Visible;
        UpdateNotesPanel.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        UpdateExpandBtn.Content     = expanded ? L("update.details", "▼ Подробнее") : L("update.collapse", "▲ Свернуть");
    }

    private void UpdateDismiss_Click(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Known coding presets for the current ident. A fresh list is built on each call.
    /// </summary>
    private List<AirbagCodingPreset> GetEquipmentCodingPresets()
        => AirbagDumpHelper.GetKnownCodingPresets(_currentIdent).ToList();

    /// <summary>
    /// Coding-based equipment mode applies when a dump is loaded, no equipment block was found in
    /// it, and the ident has at least one known coding preset. Equipment is then chosen by coding
    /// value instead of raw bytes.
    /// </summary>
    private bool UsesCodingBasedEquipmentMode()
        => _equipmentBlock == null && _currentDumpBytes != null && GetEquipmentCodingPresets().Count > 0;

    /// <summary>
    /// Stores the crash-data status. fromController marks it as coming from an actual fault-code
    /// read, and only then is it displayed.
    /// </summary>
    private void SetCrashDataStatus(AirbagCrashDataStatus status, string? detail = null, bool fromController = false)
    {
        _currentCrashDataStatus = status;
        _currentCrashDataStatusDetail = detail;
        _crashDataStatusFromController = fromController;
    }

    /// <summary>
    /// Null codes are stored as an empty list, so readers never need a null check.
    /// </summary>
    private void SetFaultHints(IReadOnlyList<string>? codes, bool fromController = false)
    {
        _currentFaultHintCodes = codes ?? Array.Empty<string>();
        _faultHintsFromController = fromController;
    }

    /// <summary>
    /// Before any controller check this always returns the unknown-until-checked text. After a
    /// check, stored crash data is shown with its detail when one exists, and any other status
    /// shows the detail text or "Unknown.".
    /// </summary>
    private string GetCrashDataStatusText()
    {
        if (!_crashDataStatusFromController)
            return L("airbag.value.crash_unknown_controller", "Unknown until controller fault codes are checked.");

        return _currentCrashDataStatus switch
        {
            AirbagCrashDataStatus.NoCrashData => L("airbag.value.crash_none", "No crash data detected."),
            AirbagCrashDataStatus.CrashDataStored when !string.IsNullOrWhiteSpace(_currentCrashDataStatusDetail) =>
                string.Format(L("airbag.value.crash_detected_code", "Crash data detected ({0})."), _currentCrashDataStatusDetail),
            AirbagCrashDataStatus.CrashDataStored => L("airbag.value.crash_detected", "Crash data detected."),
            _ => !string.IsNullOrWhiteSpace(_currentCrashDataStatusDetail) ? _currentCrashDataStatusDetail! : L("airbag.value.crash_unknown", "Unknown.")
        };
    }

    /// <summary>
    /// The presenter turns the stored codes into text, and is told whether they came from the
    /// controller.
    /// </summary>
    private string GetFaultHintsText()
        => AirbagPresenter.DescribeFaultHints(_faultHintsFromController, _currentFaultHintCodes, L);

    /// <summary>
    /// Reads fault codes from the controller and turns the result into a crash-data status and
    /// fault hints, both marked as from the controller. An exception from the runner becomes a
    /// failed check instead of propagating, so the status is still replaced and the UI refreshed.
    /// </summary>
    private async Task RefreshCrashDataStatusFromControllerAsync()
    {
        ResolveConnectionSettings();

        AirbagCrashCheck check;
        try
        {
            var result = await AirbagRunner.RunAsync("ReadFaultCodes", line => Log("  " + line));
            Log($"ReadFaultCodes exit={result.ExitCode}; timedOut={result.TimedOut}");
            check = AirbagPresenter.InterpretCrashCheck(result, L);
        }
        catch (Exception ex)
        {
            check = AirbagPresenter.CrashCheckFailed(ex.Message, L);
        }

        Log(check.LogLine);
        SetCrashDataStatus(check.Status, check.Detail, fromController: true);
        SetFaultHints(check.FaultHints, fromController: true);
        RefreshUi();
    }

    /// <summary>
    /// Recomputes the whole window from the shared fields. Actions are disabled while busy. Save,
    /// Write and the coding boxes need a dump. Raw byte boxes also need a found equipment block.
    /// Apply to dump on the Equipment tab needs a block, or coding-based mode with a coding preset
    /// selected in the combo. It ends by redrawing both previews.
    /// </summary>
    private void RefreshUi()
    {
        var hasDump = _currentDumpBytes != null;
        var hasEquipment = _equipmentBlock != null;
        var hasCodingEquipment = UsesCodingBasedEquipmentMode();
        var hasPreset = PresetComboBox?.SelectedItem is AirbagCodingPreset;

        ReadDumpButton.IsEnabled = !_busy;
        LoadDumpButton.IsEnabled = !_busy;
        SaveDumpButton.IsEnabled = !_busy && hasDump;
        WriteDumpButton.IsEnabled = !_busy && hasDump;
        ClearCrashButton.IsEnabled = !_busy;
        ApplyEquipmentButton.IsEnabled = !_busy && hasDump
            && (hasEquipment || (hasCodingEquipment && hasPreset));
        ReloadEquipmentButton.IsEnabled = !_busy && hasDump;
        if (PresetComboBox != null) PresetComboBox.IsEnabled = !_busy && hasDump && (hasEquipment || hasCodingEquipment);
        Byte0TextBox.IsEnabled = !_busy && hasDump && hasEquipment;
        Byte1TextBox.IsEnabled = !_busy && hasDump && hasEquipment;
        Byte2TextBox.IsEnabled = !_busy && hasDump && hasEquipment;
        CodingValueTextBox.IsEnabled = !_busy && hasDump;
        WorkshopCodeTextBox.IsEnabled = !_busy && hasDump;
        // The known-coding combo is only enabled when the current ident has presets to list.
        KnownCodingComboBox.IsEnabled = !_busy && hasDump && KnownCodingComboBox.HasItems;

        // Only the two supported dump kinds get a name, and any other kind or no ident shows the
        // dash placeholder.
        ControllerTypeValueTextBlock.Text = _currentIdent?.Kind switch
        {
            AirbagDumpKind.VW51 => "AIRBAG VW51",
            AirbagDumpKind.VW61 => "AIRBAG VW61",
            _ => L("airbag.value.none", "-")
        };
        PartNumberValueTextBlock.Text = !string.IsNullOrWhiteSpace(_currentIdent?.PartNumber)
            ? _currentIdent!.PartNumber!
            : L("airbag.value.none", "-");
        IndexValueTextBlock.Text = !string.IsNullOrWhiteSpace(_currentIdent?.Index)
            ? _currentIdent!.Index!
            : L("airbag.value.none", "-");
        SystemValueTextBlock.Text = !string.IsNullOrWhiteSpace(_currentIdent?.SystemDesignation)
            ? _currentIdent!.SystemDesignation!
            : L("airbag.value.none", "-");
        CrashSensorValueTextBlock.Text = !string.IsNullOrWhiteSpace(_currentIdent?.CrashSensorVersion)
            ? _currentIdent!.CrashSensorVersion!
            : L("airbag.value.none", "-");
        SoftwareVersionValueTextBlock.Text = !string.IsNullOrWhiteSpace(_currentIdent?.SoftwareVersion)
            ? _currentIdent!.SoftwareVersion!
            : L("airbag.value.none", "-");
        // Shows the real byte count when a dump is loaded. Without one it shows the size expected
        // for the identified controller, and with neither a dash.
        DumpSizeValueTextBlock.Text = _currentDumpBytes != null
            ? string.Format(L("airbag.value.dump_size", "{0} bytes"), _currentDumpBytes.Length)
            : _currentIdent != null
                ? string.Format(L("airbag.value.dump_size", "{0} bytes"), _currentIdent.DumpSizeBytes)
                : L("airbag.value.none", "-");
        CurrentDumpValueTextBlock.Text = string.IsNullOrWhiteSpace(_currentDumpPath) ? L("airbag.value.none", "-") : _currentDumpPath!;
        CrashDataValueTextBlock.Text = GetCrashDataStatusText();
        FaultHintsValueTextBlock.Text = GetFaultHintsText();
        // Priority order: no dump, then coding-based mode, then block missing, then block found
        // with its offset in hex, for example 420 shows as 0x1A4.
        if (_currentDumpBytes == null)
        {
            EquipmentStatusValueTextBlock.Text = L("airbag.value.equipment_wait", "Load or read a dump.");
        }
        else if (hasCodingEquipment)
        {
            EquipmentStatusValueTextBlock.Text = L(
                "airbag.value.equipment_coding_based",
                "Equipment for this controller is selected through Coding presets.");
        }
        else if (_equipmentBlock == null)
        {
            EquipmentStatusValueTextBlock.Text = L("airbag.value.equipment_missing", "Not found in the loaded dump.");
        }
        else
        {
            EquipmentStatusValueTextBlock.Text = string.Format(L("airbag.value.equipment_found", "Found at 0x{0:X}."), _equipmentBlock.Offset);
        }
        EquipmentOffsetValueTextBlock.Text = _equipmentBlock == null ? L("airbag.value.none", "-") : $"0x{_equipmentBlock.Offset:X}";
        UpdateCodingPreview();
        UpdatePreview();
    }

    /// <summary>
    /// Single entry point for a new dump from the controller or a file. The fields are set first
    /// because everything after reads them. Crash status and hints are reset to unknown because
    /// they belong to the previous state, and a controller read must set them again. Known presets
    /// are loaded before the coding editor so the selection sync searches the new ident's list, and
    /// the equipment editor comes after the block scan.
    /// </summary>
    private void LoadDumpState(byte[] dumpBytes, string sourcePath, AirbagIdentInfo ident)
    {
        _currentDumpBytes = dumpBytes;
        _currentDumpPath = sourcePath;
        _currentIdent = ident;
        _equipmentBlock = AirbagDumpHelper.FindEquipmentBlock(dumpBytes);
        SetCrashDataStatus(AirbagCrashDataStatus.Unknown);
        SetFaultHints(Array.Empty<string>());

        // The coding is parsed here only for the log line. The editor parses it again from the
        // same bytes. Offsets are logged as three hex digits, so 90 appears as 0x05A.
        var coding = AirbagDumpHelper.ReadCodingInfo(dumpBytes);
        if (coding != null)
        {
            Log(
                $"Coding parsed: coding={coding.CodingValue} raw=0x{coding.RawCodingWord:X4} offset=0x{coding.CodingOffset:X3}; " +
                $"wsc={coding.WorkshopCode} raw=0x{coding.RawWorkshopWord:X4} offset=0x{coding.WorkshopOffset:X3}");
        }

        LoadKnownCodingPresets();
        LoadCodingEditorFromDump();
        LoadEquipmentEditorFromDump();
        RefreshUi();
    }

    /// <summary>
    /// Fills the equipment tab from the presenter's editor model under _uiUpdating. The preset
    /// combo receives coding presets in coding-based mode and equipment presets otherwise, so its
    /// item type depends on the mode. With no matching equipment preset the selection is cleared.
    /// Missing bytes become empty boxes, and present ones are two hex digits, so 10 shows as 0A.
    /// </summary>
    private void LoadEquipmentEditorFromDump()
    {
        _uiUpdating = true;
        try
        {
            var editor = AirbagPresenter.BuildEquipmentEditor(_currentIdent, _equipmentBlock, _currentDumpBytes, L);
            if (editor.Mode == AirbagEquipmentMode.CodingPresets)
            {
                PresetComboBox.ItemsSource = editor.CodingPresets;
                PresetComboBox.SelectedItem = editor.SelectedCodingPreset;
            }
            else
            {
                PresetComboBox.ItemsSource = editor.EquipmentPresets;
                if (editor.SelectedEquipmentPreset != null)
                {
                    PresetComboBox.SelectedItem = editor.SelectedEquipmentPreset;
                }
                else
                {
                    PresetComboBox.SelectedIndex = -1;
                }
            }

            Byte0TextBox.Text = editor.Byte0?.ToString("X2") ?? string.Empty;
            Byte1TextBox.Text = editor.Byte1?.ToString("X2") ?? string.Empty;
            Byte2TextBox.Text = editor.Byte2?.ToString("X2") ?? string.Empty;
            PresetDescriptionTextBlock.Text = editor.Description;
            // Coding-based mode (and any mode other than RawBlock) leaves here, so UpdatePreview
            // below is skipped. The finally block still clears _uiUpdating first.
            if (editor.Mode != AirbagEquipmentMode.RawBlock)
                return;
        }
        finally
        {
            _uiUpdating = false;
        }
        UpdatePreview();
    }

    /// <summary>
    /// Shows the dump's coding and workshop code as decimal text, or empty boxes when there is no
    /// dump or nothing parses. The guard stops CodingEditor_TextChanged from running the preview
    /// twice; the sync, description and preview calls below run it once with the final values.
    /// </summary>
    private void LoadCodingEditorFromDump()
    {
        var coding = _currentDumpBytes != null ? AirbagDumpHelper.ReadCodingInfo(_currentDumpBytes) : null;
        _codingUiUpdating = true;
        try
        {
            CodingValueTextBox.Text = coding?.CodingValue.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            WorkshopCodeTextBox.Text = coding?.WorkshopCode.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }
        finally
        {
            _codingUiUpdating = false;
        }

        SyncKnownCodingSelection(coding?.CodingValue);
        UpdateKnownCodingDescription(coding?.CodingValue);
        UpdateCodingPreview();
    }

    /// <summary>
    /// Rebinds the known-coding list to the current ident and clears its selection under the coding
    /// guard. The description is based on whatever the coding box holds at this moment. In
    /// LoadDumpState that is still the previous value, and LoadCodingEditorFromDump then updates
    /// it.
    /// </summary>
    private void LoadKnownCodingPresets()
    {
        if (KnownCodingComboBox is null)
            return;

        _codingUiUpdating = true;
        try
        {
            KnownCodingComboBox.ItemsSource = AirbagDumpHelper.GetKnownCodingPresets(_currentIdent).ToList();
            KnownCodingComboBox.SelectedIndex = -1;
        }
        finally
        {
            _codingUiUpdating = false;
        }

        UpdateKnownCodingDescription(TryGetEditorCodingValue());
    }

    /// <summary>
    /// Validation of both text boxes against the loaded dump is left to the presenter. On failure
    /// it supplies the error text to show.
    /// </summary>
    private bool TryGetEditorCodingInfo(out AirbagCodingInfo? info, out string? errorText)
        => AirbagPresenter.TryReadCodingInput(_currentDumpBytes, CodingValueTextBox.Text, WorkshopCodeTextBox.Text, L, out info, out errorText);

    /// <summary>
    /// Trims the box and parses an invariant-culture integer, so " 12 " gives 12. Text that is not
    /// a number, or a number the helper rejects as a coding value, gives null.
    /// </summary>
    private int? TryGetEditorCodingValue()
    {
        if (!int.TryParse((CodingValueTextBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var coding))
            return null;
        return AirbagDumpHelper.IsValidCodingValue(coding) ? coding : null;
    }

    /// <summary>
    /// Selects the known preset matching a coding value, or clears the selection when there is
    /// none. It picks the item from the combo's own list that equals the matched preset on part
    /// number, index (case-insensitive), coding value and description, so the matched preset need
    /// not be the same object instance. It does nothing when the combo has no preset list.
    /// </summary>
    private void SyncKnownCodingSelection(int? codingValue)
    {
        if (KnownCodingComboBox?.ItemsSource is not IEnumerable<AirbagCodingPreset> presets)
            return;

        var target = codingValue.HasValue ? AirbagDumpHelper.MatchCodingPreset(_currentIdent, codingValue.Value) : null;
        _codingUiUpdating = true;
        try
        {
            KnownCodingComboBox.SelectedItem = target == null
                ? null
                : presets.FirstOrDefault(p =>
                    p.PartNumber == target.PartNumber &&
                    string.Equals(p.Index, target.Index, StringComparison.OrdinalIgnoreCase) &&
                    p.CodingValue == target.CodingValue &&
                    p.Description == target.Description);
        }
        finally
        {
            _codingUiUpdating = false;
        }
    }

    private void UpdateKnownCodingDescription(int? codingValue)
    {
        if (KnownCodingDescriptionTextBlock is null)
            return;

        KnownCodingDescriptionTextBlock.Text = AirbagPresenter.DescribeKnownCoding(_currentIdent, codingValue, L);
    }

    /// <summary>
    /// Redraws the raw-word previews under the coding boxes and keeps the known-coding selection
    /// and description in step. This, not RefreshUi, sets the coding Apply button: it is enabled
    /// only for valid input with a dump loaded and not busy. The guard makes it a no-op while any
    /// of these controls is unassigned.
    /// </summary>
    private void UpdateCodingPreview()
    {
        if (CodingRawTextBlock is null || WorkshopCodeRawTextBlock is null || ApplyCodingButton is null)
            return;

        // On invalid input both preview lines show the error. With no dump the workshop line asks
        // to load one first. The selection is still synced from the coding box alone, so a valid
        // coding number keeps its known preset highlighted even if the workshop code is wrong.
        if (!TryGetEditorCodingInfo(out var info, out var error))
        {
            var text = error ?? L("airbag.value.none", "-");
            CodingRawTextBlock.Text = text;
            WorkshopCodeRawTextBlock.Text = _currentDumpBytes == null
                ? L("airbag.coding.no_dump", "Load or read a dump first.")
                : text;
            SyncKnownCodingSelection(TryGetEditorCodingValue());
            UpdateKnownCodingDescription(TryGetEditorCodingValue());
            ApplyCodingButton.IsEnabled = false;
            return;
        }

        CodingRawTextBlock.Text = AirbagPresenter.DescribeWordPreview(info!.RawCodingWord, info.CodingOffset, "airbag.value.coding_preview", L);
        WorkshopCodeRawTextBlock.Text = AirbagPresenter.DescribeWordPreview(info.RawWorkshopWord, info.WorkshopOffset, "airbag.value.workshop_preview", L);
        SyncKnownCodingSelection(info.CodingValue);
        UpdateKnownCodingDescription(info.CodingValue);
        ApplyCodingButton.IsEnabled = !_busy && _currentDumpBytes != null;
    }

    /// <summary>
    /// Programmatic text changes are skipped, so the preview only reacts here to the user's typing.
    /// </summary>
    private void CodingEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_codingUiUpdating)
            return;
        UpdateCodingPreview();
    }

    /// <summary>
    /// Picking a known preset writes its coding value into the box under the guard and then updates
    /// the preview once. The workshop code box is not touched. Clearing the selection only
    /// refreshes the description from the typed value.
    /// </summary>
    private void KnownCodingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_codingUiUpdating)
            return;

        if (KnownCodingComboBox?.SelectedItem is not AirbagCodingPreset preset)
        {
            UpdateKnownCodingDescription(TryGetEditorCodingValue());
            return;
        }

        _codingUiUpdating = true;
        try
        {
            CodingValueTextBox.Text = preset.CodingValue.ToString(CultureInfo.InvariantCulture);
        }
        finally
        {
            _codingUiUpdating = false;
        }

        UpdateKnownCodingDescription(preset.CodingValue);
        UpdateCodingPreview();
    }

    /// <summary>
    /// Validates both boxes, then writes coding and workshop code into the in-memory dump. The
    /// editor is reloaded from the bytes so it shows what was actually stored. The file on disk and
    /// the controller are unchanged until Save or Write.
    /// </summary>
    private void ApplyCoding_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDumpBytes == null)
            return;

        if (!TryGetEditorCodingInfo(out var info, out var error) || info == null)
        {
            global::Comfort.UI.ThemedMessageBox.Show(this,
                error ?? L("airbag.coding.invalid", "Invalid coding values."),
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        AirbagDumpHelper.ApplyCodingInfo(_currentDumpBytes, info.CodingValue, info.WorkshopCode);
        LoadCodingEditorFromDump();
        RefreshUi();
        Log(
            $"Coding updated in dump: coding={info.CodingValue} raw=0x{info.RawCodingWord:X4}; " +
            $"wsc={info.WorkshopCode} raw=0x{info.RawWorkshopWord:X4}");
        SetStatus(string.Format(L("airbag.status.coding_applied", "Coding {0} and Workshop {1} applied to the dump."), info.CodingValue, info.WorkshopCode), showProgress: false);
    }

    /// <summary>
    /// Coding-based mode shows the selected coding preset instead of bytes. Otherwise all three hex
    /// boxes must parse. If any one fails, every preview field shows the invalid or empty text,
    /// because a checksum over partial input would mean nothing.
    /// </summary>
    private void UpdatePreview()
    {
        if (UsesCodingBasedEquipmentMode())
        {
            EquipmentTripletValueTextBlock.Text = L(
                "airbag.equipment.coding_mode.preview",
                "Controlled through Coding presets.");
            EquipmentChecksumValueTextBlock.Text = L("airbag.value.none", "-");
            EquipmentSequenceValueTextBlock.Text = PresetComboBox?.SelectedItem is AirbagCodingPreset codingPreset
                ? codingPreset.DisplayText
                : L("airbag.value.none", "-");
            return;
        }

        if (!AirbagDumpHelper.TryParseHexByte(Byte0TextBox.Text, out var b0) ||
            !AirbagDumpHelper.TryParseHexByte(Byte1TextBox.Text, out var b1) ||
            !AirbagDumpHelper.TryParseHexByte(Byte2TextBox.Text, out var b2))
        {
            EquipmentTripletValueTextBlock.Text = L("airbag.value.invalid_hex", "Enter valid HEX bytes.");
            EquipmentChecksumValueTextBlock.Text = L("airbag.value.none", "-");
            EquipmentSequenceValueTextBlock.Text = L("airbag.value.none", "-");
            return;
        }

        EquipmentTripletValueTextBlock.Text = AirbagDumpHelper.FormatTriplet(b0, b1, b2);
        // The checksum shown is whatever the helper computes for the triplet, formatted as two hex
        // digits.
        EquipmentChecksumValueTextBlock.Text = AirbagDumpHelper.CalculateEquipmentChecksum(b0, b1, b2).ToString("X2");
        EquipmentSequenceValueTextBlock.Text = AirbagDumpHelper.FormatSequence(b0, b1, b2);
    }

    /// <summary>
    /// Makes a display line usable as a file name: each character invalid in file names and each
    /// space becomes an underscore, so "A B:C" becomes "A_B_C".
    /// </summary>
    private static string BuildDumpFileName(string baseName)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(ch, '_');

        baseName = baseName.Replace(' ', '_');
        return baseName;
    }

    /// <summary>
    /// Subscriber errors are swallowed so the file log is still written. Exceptions from the file
    /// append itself are not caught here.
    /// </summary>
    private void Log(string message)
    {
        try { LogRequested?.Invoke(message); } catch { }
        WriteToActionLog("Airbag", message);
    }

    private void WriteToActionLog(string area, string message)
    {
        global::Comfort.Core.Diagnostics.ActionLogFile.AppendEntry(_logsDir, area, message);
    }

    /// <summary>
    /// Shared first step of Read and Write. It runs ReadIdent and returns null after showing a
    /// message when the exit code is non-zero, using stderr or else stdout as the detail, or when
    /// the output is not a supported controller. On success it replaces _currentIdent before
    /// returning.
    /// </summary>
    private async Task<AirbagIdentInfo?> IdentifyControllerAsync()
    {
        ResolveConnectionSettings();
        SetStatus(L("airbagdump.ident.progress", "Identifying Airbag controller..."));
        Log($"ReadIdent: {Port} {Baud} {ControllerAddress}");

        var result = await AirbagRunner.RunAsync("ReadIdent", line => Log("  " + line));
        Log($"ReadIdent exit={result.ExitCode}");

        if (result.ExitCode != 0)
        {
            var errText = !string.IsNullOrWhiteSpace(result.StdErr) ? result.StdErr.Trim() : result.StdOut.Trim();
            global::Comfort.UI.ThemedMessageBox.Show(this,
                string.Format(L("airbagdump.ident.failed.body", "Failed to identify the controller.\n\nCode: {0}\n\n{1}"), result.ExitCode, errText),
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return null;
        }

        var ident = AirbagDumpHelper.DetectAirbagIdent(result.StdOut, result.StdErr, L("airbagdump.ident.unknown", "Unknown ECU"));
        if (ident == null)
        {
            global::Comfort.UI.ThemedMessageBox.Show(this,
                L("airbagdump.ident.unsupported.body", "Unable to determine controller type. Only AIRBAG VW51 and AIRBAG VW61 are supported."),
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return null;
        }

        _currentIdent = ident;
        Log($"Detected controller: {ident.EcuDisplayLine}; kind={ident.Kind}; dumpSize={ident.DumpSizeBytes}");
        return ident;
    }

    /// <summary>
    /// Sets busy for the whole sequence: identify, dump the EEPROM to a new file, load it and then
    /// read fault codes. Each early return still passes through finally, which clears busy.
    /// </summary>
    private async void ReadDump_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        ResolveConnectionSettings();
        SetBusy(true);
        try
        {
            var info = await IdentifyControllerAsync();
            if (info == null)
                return;

            SetStatus(L("airbagdump.read.progress", "Reading Airbag dump..."));
            var fileBaseName = BuildDumpFileName(info.EcuDisplayLine);
            // Each read goes to a new file named after the controller plus a yyyyMMdd_HHmmss
            // timestamp, so earlier dumps are not overwritten.
            var dumpPath = Path.Combine(_logsDir, $"{fileBaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.bin");

            // The path is quoted so a logs folder containing spaces stays a single argument. The
            // length argument comes from the identified controller.
            var args = $"DumpEeprom 0 {info.DumpLengthArgument} \"{dumpPath}\"";
            Log($"DumpEeprom: {Port} {Baud} {ControllerAddress} {args}");

            var result = await AirbagRunner.RunAsync(args, line => Log("  " + line));
            if (result.ExitCode != 0)
            {
                var details = !string.IsNullOrWhiteSpace(result.StdErr) ? result.StdErr.Trim() : result.StdOut.Trim();
                global::Comfort.UI.ThemedMessageBox.Show(this,
                    string.Format(L("airbagdump.read.failed.body", "Failed to read dump.\n\nCode: {0}\n\n{1}"), result.ExitCode, details),
                    L("airbagdump.error.title", "Airbag Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // A zero exit code alone is not trusted, and the dump file must actually exist before
            // it is read.
            if (!File.Exists(dumpPath))
            {
                global::Comfort.UI.ThemedMessageBox.Show(this,
                    L("airbagdump.read.noFile.body", "The dump file was not created."),
                    L("airbagdump.error.title", "Airbag Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var dumpBytes = await File.ReadAllBytesAsync(dumpPath);
            // The dump is loaded before fault codes are read, because LoadDumpState resets the
            // crash status that the following call sets again.
            LoadDumpState(dumpBytes, dumpPath, info);
            await RefreshCrashDataStatusFromControllerAsync();
            SetStatus(string.Format(L("airbag.status.dump_loaded", "Dump loaded: {0}"), Path.GetFileName(dumpPath)), showProgress: false);
        }
        catch (Exception ex)
        {
            Log("Read dump exception: " + ex);
            global::Comfort.UI.ThemedMessageBox.Show(this,
                ex.Message,
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            SetStatus(string.Format(L("airbag.status.error", "Error: {0}"), ex.Message), showProgress: false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Loads a dump from disk without talking to the controller, so busy is not set and crash
    /// status stays unknown. The controller type is inferred only from the file length; a length
    /// the helper does not recognise is rejected.
    /// </summary>
    private async void LoadDump_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        ResolveConnectionSettings();

        var dialog = new OpenFileDialog
        {
            Filter = "BIN dump (*.bin)|*.bin|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            Title = L("airbag.action.load_dump", "Load dump")
        };

        if (Directory.Exists(_logsDir))
            dialog.InitialDirectory = _logsDir;

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            var bytes = await File.ReadAllBytesAsync(dialog.FileName);
            var ident = AirbagDumpHelper.CreateInfoFromDumpLength(bytes.Length, Path.GetFileNameWithoutExtension(dialog.FileName));
            if (ident == null)
            {
                global::Comfort.UI.ThemedMessageBox.Show(this,
                    string.Format(L("airbag.load.unsupported_size", "Unsupported dump size: {0} bytes."), bytes.Length),
                    L("airbagdump.error.title", "Airbag Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            LoadDumpState(bytes, dialog.FileName, ident);
            SetStatus(string.Format(L("airbag.status.dump_loaded", "Dump loaded: {0}"), Path.GetFileName(dialog.FileName)), showProgress: false);
        }
        catch (Exception ex)
        {
            Log("Load dump exception: " + ex);
            global::Comfort.UI.ThemedMessageBox.Show(this,
                ex.Message,
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the in-memory bytes, edits included, to a chosen file. The path then becomes the
    /// current dump path shown in the UI. The suggested name comes from the ident, or airbag_dump
    /// without one.
    /// </summary>
    private async void SaveDump_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDumpBytes == null || _busy)
            return;

        var baseName = _currentIdent?.EcuDisplayLine ?? "airbag_dump";
        var dialog = new SaveFileDialog
        {
            Filter = "BIN dump (*.bin)|*.bin",
            DefaultExt = ".bin",
            AddExtension = true,
            FileName = BuildDumpFileName(baseName) + ".bin",
            OverwritePrompt = true,
            Title = L("airbag.action.save_dump", "Save dump")
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            await File.WriteAllBytesAsync(dialog.FileName, _currentDumpBytes);
            _currentDumpPath = dialog.FileName;
            RefreshUi();
            SetStatus(string.Format(L("airbag.status.dump_saved", "Dump saved: {0}"), dialog.FileName), showProgress: false);
        }
        catch (Exception ex)
        {
            Log("Save dump exception: " + ex);
            global::Comfort.UI.ThemedMessageBox.Show(this,
                ex.Message,
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Re-identifies the controller first and refuses when the dump length differs from that
    /// controller's expected size, for example a dump whose length does not equal
    /// info.DumpSizeBytes. Only after an explicit Yes are the bytes written to a timestamped file
    /// in the logs folder, and that file is passed to LoadEeprom. Fault codes are then read again.
    /// </summary>
    private async void WriteDump_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDumpBytes == null || _busy)
            return;

        ResolveConnectionSettings();
        SetBusy(true);
        try
        {
            var info = await IdentifyControllerAsync();
            if (info == null)
                return;

            if (_currentDumpBytes.Length != info.DumpSizeBytes)
            {
                global::Comfort.UI.ThemedMessageBox.Show(this,
                    string.Format(
                        L("airbagdump.write.sizeMismatch.body", "The selected dump size ({0}) does not match the controller type ({1})."),
                        _currentDumpBytes.Length,
                        info.DumpSizeBytes),
                    L("airbagdump.error.title", "Airbag Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = global::Comfort.UI.ThemedMessageBox.Show(this,
                string.Format(
                    L("airbagdump.write.confirm.body", "Write the loaded dump to controller {0}?\n\nDump size: {1} bytes."),
                    info.EcuDisplayLine,
                    _currentDumpBytes.Length),
                L("airbagdump.write.confirm.title", "Confirm Airbag write"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            var tempPath = Path.Combine(_logsDir, $"airbag_write_{DateTime.Now:yyyyMMdd_HHmmss}.bin");
            await File.WriteAllBytesAsync(tempPath, _currentDumpBytes);

            SetStatus(L("airbagdump.write.progress", "Writing Airbag dump..."));
            var args = "LoadEeprom 0 \"" + tempPath + "\"";
            Log($"LoadEeprom: {Port} {Baud} {ControllerAddress} {args}");

            var writeResult = await AirbagRunner.RunAsync(args, line => Log("  " + line));
            if (writeResult.ExitCode != 0)
            {
                var details = !string.IsNullOrWhiteSpace(writeResult.StdErr) ? writeResult.StdErr.Trim() : writeResult.StdOut.Trim();
                global::Comfort.UI.ThemedMessageBox.Show(this,
                    string.Format(L("airbagdump.write.failed.body", "Failed to write dump.\n\nCode: {0}\n\n{1}"), writeResult.ExitCode, details),
                    L("airbagdump.error.title", "Airbag Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            await RefreshCrashDataStatusFromControllerAsync();
            SetStatus(L("airbagdump.write.success.body", "Dump write completed successfully."), showProgress: false);
        }
        catch (Exception ex)
        {
            Log("Write dump exception: " + ex);
            global::Comfort.UI.ThemedMessageBox.Show(this,
                ex.Message,
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Needs no dump. Confirmation is asked before busy is set, so declining leaves the window
    /// untouched. A non-null text from DescribeFailure, covering both timeout and non-zero exit, is
    /// shown as the error. On success crash status is refreshed from the controller.
    /// </summary>
    private async void ClearCrash_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        ResolveConnectionSettings();

        var result = global::Comfort.UI.ThemedMessageBox.Show(this,
            L("clearcrash.confirm.body", "Run ClearCrashData for controller 15?"),
            L("clearcrash.confirm.title", "Confirmation"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        SetBusy(true);
        try
        {
            SetStatus(L("clearcrash.progress", "Clearing Crash Data..."));
            var clearResult = await AirbagRunner.RunAsync("ClearCrashData", line => Log("  " + line));
            Log($"ClearCrashData exit={clearResult.ExitCode}; timedOut={clearResult.TimedOut}");

            var failure = AirbagPresenter.DescribeFailure(
                clearResult,
                "clearcrash.timeout.body", "ClearCrashData timed out.",
                "clearcrash.error.body", "ClearCrashData failed.\n\nCode: {0}\n\n{1}",
                L);

            if (failure != null)
            {
                global::Comfort.UI.ThemedMessageBox.Show(this,
                    failure,
                    L("clearcrash.error.title", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            await RefreshCrashDataStatusFromControllerAsync();
            SetStatus(L("clearcrash.success.body", "ClearCrashData completed successfully."), showProgress: false);
        }
        catch (Exception ex)
        {
            Log("ClearCrashData exception: " + ex);
            global::Comfort.UI.ThemedMessageBox.Show(this,
                ex.Message,
                L("clearcrash.error.title", "Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The combo holds coding presets in coding-based mode and equipment presets otherwise, so both
    /// item types are handled. A coding preset only fills the coding box and previews, and the dump
    /// changes when Apply is clicked. An equipment preset fills the three byte boxes under
    /// _uiUpdating so RawByteTextBox_TextChanged does not re-match them. A cleared selection does
    /// nothing.
    /// </summary>
    private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_uiUpdating)
            return;

        if (PresetComboBox.SelectedItem is AirbagCodingPreset codingPreset)
        {
            _codingUiUpdating = true;
            try
            {
                CodingValueTextBox.Text = codingPreset.CodingValue.ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                _codingUiUpdating = false;
            }

            PresetDescriptionTextBlock.Text = AirbagPresenter.DescribePreset(codingPreset, L);
            UpdateKnownCodingDescription(codingPreset.CodingValue);
            UpdateCodingPreview();
            UpdatePreview();
            return;
        }

        if (PresetComboBox.SelectedItem is not AirbagEquipmentPreset preset)
            return;

        _uiUpdating = true;
        try
        {
            Byte0TextBox.Text = preset.Byte0.ToString("X2");
            Byte1TextBox.Text = preset.Byte1.ToString("X2");
            Byte2TextBox.Text = preset.Byte2.ToString("X2");
            PresetDescriptionTextBlock.Text = preset.Description;
        }
        finally
        {
            _uiUpdating = false;
        }
        UpdatePreview();
    }

    /// <summary>
    /// Once all three boxes hold valid hex, the matching equipment preset is selected, or the
    /// selection is cleared and described as custom. This is done under _uiUpdating so the combo
    /// handler does not rewrite the boxes. Partial input only updates the preview.
    /// </summary>
    private void RawByteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_uiUpdating)
            return;

        if (AirbagDumpHelper.TryParseHexByte(Byte0TextBox.Text, out var b0) &&
            AirbagDumpHelper.TryParseHexByte(Byte1TextBox.Text, out var b1) &&
            AirbagDumpHelper.TryParseHexByte(Byte2TextBox.Text, out var b2))
        {
            var preset = AirbagDumpHelper.MatchPreset(b0, b1, b2);
            _uiUpdating = true;
            try
            {
                PresetComboBox.SelectedItem = preset;
                PresetDescriptionTextBlock.Text = preset?.Description ?? L("airbag.equipment.custom", "Custom equipment sequence.");
            }
            finally
            {
                _uiUpdating = false;
            }
        }

        UpdatePreview();
    }

    /// <summary>
    /// Rescans the current bytes for the equipment block and rebuilds the editor, dropping any byte
    /// edits not yet applied.
    /// </summary>
    private void ReloadEquipment_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDumpBytes == null)
            return;

        _equipmentBlock = AirbagDumpHelper.FindEquipmentBlock(_currentDumpBytes);
        LoadEquipmentEditorFromDump();
        RefreshUi();
    }

    /// <summary>
    /// With no equipment block and a coding preset selected, the coding and workshop values in the
    /// coding boxes are written, not only the preset's coding number. Otherwise a block and three
    /// valid hex bytes are required. The triplet is written at the block offset, then the dump is
    /// rescanned so _equipmentBlock describes the bytes now stored.
    /// </summary>
    private void ApplyEquipment_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDumpBytes == null)
            return;

        if (_equipmentBlock == null && PresetComboBox.SelectedItem is AirbagCodingPreset preset)
        {
            if (!TryGetEditorCodingInfo(out var info, out var error) || info == null)
            {
                global::Comfort.UI.ThemedMessageBox.Show(this,
                    error ?? L("airbag.coding.invalid", "Invalid coding values."),
                    L("airbagdump.error.title", "Airbag Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            AirbagDumpHelper.ApplyCodingInfo(_currentDumpBytes, info.CodingValue, info.WorkshopCode);
            LoadCodingEditorFromDump();
            LoadEquipmentEditorFromDump();
            RefreshUi();
            Log(
                $"Equipment preset applied through coding: coding={info.CodingValue} raw=0x{info.RawCodingWord:X4}; " +
                $"wsc={info.WorkshopCode} raw=0x{info.RawWorkshopWord:X4}");
            SetStatus(string.Format(L("airbag.status.equipment_coding_applied", "Coding preset {0} applied to the dump."), preset.CodingValue), showProgress: false);
            return;
        }

        if (_equipmentBlock == null)
        {
            global::Comfort.UI.ThemedMessageBox.Show(this,
                L("airbag.equipment.not_found", "Equipment block not found in the current dump."),
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!AirbagDumpHelper.TryParseHexByte(Byte0TextBox.Text, out var b0) ||
            !AirbagDumpHelper.TryParseHexByte(Byte1TextBox.Text, out var b1) ||
            !AirbagDumpHelper.TryParseHexByte(Byte2TextBox.Text, out var b2))
        {
            global::Comfort.UI.ThemedMessageBox.Show(this,
                L("airbag.value.invalid_hex", "Enter valid HEX bytes."),
                L("airbagdump.error.title", "Airbag Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        AirbagDumpHelper.ApplyEquipmentBlock(_currentDumpBytes, _equipmentBlock.Offset, b0, b1, b2);
        _equipmentBlock = AirbagDumpHelper.FindEquipmentBlock(_currentDumpBytes);
        LoadEquipmentEditorFromDump();
        RefreshUi();
        // Offset 0 is shown if the rescan no longer finds a block.
        SetStatus(string.Format(L("airbag.status.equipment_applied", "Equipment sequence updated at 0x{0:X}."), _equipmentBlock?.Offset ?? 0), showProgress: false);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Toggles the help details panel, reusing the update banner's expand and collapse labels.
    /// </summary>
    private void HelpToggle_Click(object sender, RoutedEventArgs e)
    {
        bool expanded = HelpDetailsPanel.Visibility == Visibility.Visible;
        HelpDetailsPanel.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        HelpToggleBtn.Content = expanded ? L("update.details", "▼ Подробнее") : L("update.collapse", "▲ Свернуть");
    }
}
