using Comfort.Core.Cluster;
using Comfort.Core.Diagnostics;
using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.Core.Patches;
using Comfort.Core.Settings;
using Comfort.Core.Update;
using Comfort.UI;
using Comfort.Windows;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace Comfort.Modules.Cluster.Windows;

/// <summary>
/// Main window of the instrument-cluster mode (address 17). It connects to the cluster, reads its
/// EEPROM (or opens a dump file) into one <see cref="ClusterDumpWorkspace"/>, opens the cluster
/// editors on the values read from it and stages what they apply; the staged changes are then
/// written to the cluster and checked, or saved into a dump file.
/// </summary>
public partial class ClusterWindow : Window
{
    private readonly ClusterDumpWorkspace _workspace = new();
    /// <summary>
    /// This is set in the constructor before any other use.
    /// </summary>
    private string _logsDir = null!;
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// The kept session while ClusterPersistentSession is on and the cluster answered; null
    /// otherwise, and then every command opens its own session.
    /// </summary>
    private Kw1281Session? _session;
    private string? _identOutput;
    private ClusterIdent? _ident;
    private string? _readDumpPath;
    private string? _skc;

    public ClusterWindow()
    {
        InitializeComponent();
        Closed += (_, __) =>
        {
            AppTraceLogger.Trace("LIFECYCLE", "ClusterWindow closed.");
            _closed = true;
            DropSession();
            // The deferred updater starts only on a real close. During a mode switch another
            // window takes over and the app keeps running.
            if (!App.IsSwitchingMode)
                UpdateManager.LaunchUpdaterForDeferredExit();
        };
        // The update check runs after load so it does not delay showing the window.
        Loaded += async (_, __) => await CheckForUpdateAsync();

        // The saved theme is merged here too: cluster mode can be the first window opened, and its
        // editors look up the App.* resources. "Light"/"Dark" map to the bundled themes; blank is dark.
        var savedTheme = SettingsStore.Current.Theme;
        ApplyTheme(savedTheme.Equals("Light", StringComparison.OrdinalIgnoreCase)
            ? "Themes/Theme.Light.xaml"
            : savedTheme.Equals("Dark", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(savedTheme)
                ? "Themes/Theme.Dark.xaml"
                : savedTheme);

        _logsDir = ClusterRunner.DumpDirectory;
        ApplyTexts();
        RefreshUi();
        SetStatus(L("cluster.main.status.ready", "Ready. Connect to the cluster, read its EEPROM or open a dump file."), showProgress: false);
    }

    private void ApplyTexts()
    {
        Title = L("cluster.main.title", "Instrument cluster");
        HeaderTextBlock.Text = L("cluster.main.header", "Instrument cluster (17)");
        SwitchModeButton.Content = L("top.back", "Back");
        SwitchModeButton.ToolTip = L("top.back.tip", "Choose another mode: comfort, airbags or instrument cluster");
        SwitchModeButton.Visibility = App.CanSwitchMode ? Visibility.Visible : Visibility.Collapsed;
        SettingsButton.Content = L("top.advanced", "Settings");
        ThemeButton.Content = L("top.theme", "Theme");
        LanguageButton.Content = L("top.lang", "Language");
        CloseButton.Content = L("common.close", "Close");
        ClusterCardTitleTextBlock.Text = L("cluster.main.card.cluster", "Cluster");
        PartNumberLabelTextBlock.Text = L("cluster.main.info.part_no", "Part No.");
        ComponentLabelTextBlock.Text = L("cluster.main.info.component", "Component");
        CodingLabelTextBlock.Text = L("cluster.main.info.coding", "Coding");
        WorkshopCodeLabelTextBlock.Text = L("cluster.main.info.workshop", "Workshop code");
        ImmoLabelTextBlock.Text = L("cluster.main.info.immo", "Immobilizer");
        VinLabelTextBlock.Text = L("cluster.main.info.vin", "VIN");
        RomLabelTextBlock.Text = L("cluster.main.info.rom", "ROM");
        DumpSourceLabelTextBlock.Text = L("cluster.main.info.dump", "Current dump");
        SkcLabelTextBlock.Text = L("cluster.main.info.skc", "SKC");
        ConnectButton.Content = L("cluster.main.action.connect", "Connect");
        DisconnectButton.Content = L("cluster.main.action.disconnect", "Disconnect");
        ReadSkcButton.Content = L("cluster.main.action.read_skc", "Read SKC");
        EditorsCardTitleTextBlock.Text = L("cluster.main.card.editors", "Settings");
        CodingButton.Content = L("cluster.main.editor.coding", "Coding");
        MfdSettingsButton.Content = L("cluster.main.editor.mfd", "MFD settings");
        ServiceIntervalButton.Content = L("cluster.main.editor.service", "Service interval");
        SpeedCurveButton.Content = L("cluster.main.editor.speed", "Speed curve");
        RpmCurveButton.Content = L("cluster.main.editor.rpm", "RPM curve");
        FuelCurveButton.Content = L("cluster.main.editor.fuel", "Fuel gauge");
        CoolantCurveButton.Content = L("cluster.main.editor.coolant", "Coolant gauge");
        WarningSoundsButton.Content = L("cluster.main.editor.sounds", "Warning sounds");
        IlluminationButton.Content = L("cluster.main.editor.illumination", "Illumination");
        ModificationsButton.Content = L("cluster.main.editor.modifications", "Modifications and adjustments");
        AdditionalSettingsButton.Content = L("cluster.main.editor.additional", "Additional settings");
        OutputTestsButton.Content = L("cluster.main.editor.output_tests", "Output tests");
        FaultCodesButton.Content = L("cluster.main.editor.fault_codes", "Fault codes");
        AddressCardTitleTextBlock.Text = L("cluster.main.card.address", "Read or write one address");
        AddressLabelTextBlock.Text = L("cluster.main.address", "Address");
        ValueLabelTextBlock.Text = L("cluster.main.value", "Value");
        ReadAddressButton.Content = L("cluster.main.action.read_address", "Read");
        WriteAddressButton.Content = L("cluster.main.action.write_address", "Write");
        ReadDumpButton.Content = L("cluster.main.action.read_dump", "Read EEPROM");
        LoadDumpButton.Content = L("cluster.main.action.load_dump", "Open dump");
        SaveDumpButton.Content = L("cluster.main.action.save_dump", "Save dump");
        WriteChangesButton.Content = L("cluster.main.action.write_changes", "Write changes");
        UpdateAvailableBtn.ToolTip = L("update.banner.tooltip", "A new version is available");
        UpdateExpandBtn.Content = L("update.details", "▼ Подробнее");
    }

    /// <summary>
    /// The translation text may hold a backslash-r-backslash-n or backslash-n pair as literal
    /// characters; "\r\n" is replaced first so no stray backslash-r is left.
    /// </summary>
    private static string L(string key, string fallback)
        => LocalizationManager.Instance.T(key, fallback).Replace(@"\r\n", "\r\n").Replace(@"\n", Environment.NewLine);

    // ── State ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// The reader the editors and encoders get: the layout-carrying one when a layout is detected,
    /// else the plain one (addresses read as physical), null without any dump.
    /// </summary>
    private ClusterDumpReader? EditorReader => _workspace.SettingsReader ?? _workspace.Reader;

    private string DumpLabel
    {
        get
        {
            if (_ident?.IsIdentified == true)
                return $"{_ident.PartNumber} {_ident.Component}".Trim();
            var path = _workspace.OfflineDumpPath ?? _readDumpPath;
            return path != null ? Path.GetFileName(path) : L("cluster.main.no_source", "no data");
        }
    }

    private void RefreshUi()
    {
        var none = L("airbag.value.none", "-");
        var reader = EditorReader;
        var dumpIdent = reader is { } r ? ClusterDumpValues.ReadIdent(r) : null;
        var raw = _workspace.Reader;
        var hasDump = _workspace.LastKnownBytes != null;

        SubheaderTextBlock.Text = _session is { IsAlive: true }
            ? L("cluster.main.state.session", "Connected, session kept open.")
            : _workspace.IsConnected
                ? L("cluster.main.state.connected", "Connected; each command opens its own session.")
                : L("cluster.main.state.disconnected", "Not connected.");
        PartNumberValueTextBlock.Text = Text(_ident?.PartNumber, dumpIdent?.PartNumber);
        ComponentValueTextBlock.Text = Text(_ident?.Component);
        // The dump holds the coding with the staged changes, so it goes before the ident read.
        CodingValueTextBlock.Text = Text(dumpIdent?.Coding, _ident?.Coding);
        WorkshopCodeValueTextBlock.Text = Text(_ident?.WorkshopCode, raw is { } w ? ClusterDumpValues.ReadWorkshopCodeText(w) : null);
        ImmoValueTextBlock.Text = Text(_ident?.Immo);
        VinValueTextBlock.Text = Text(_ident?.Vin, dumpIdent?.Vin);
        RomValueTextBlock.Text = Text(_workspace.DetectedRomId);
        DumpSourceValueTextBlock.Text = Text(_workspace.OfflineDumpPath, _readDumpPath);
        SkcValueTextBlock.Text = Text(_skc);
        PendingTextBlock.Text = _workspace.HasPending
            ? string.Format(L("cluster.main.pending", "Staged: {0} bytes ({1})."), _workspace.PendingCount, string.Join(", ", _workspace.PendingLabels))
            : L("cluster.main.pending_none", "No staged changes.");

        foreach (var button in new[] { ConnectButton, ReadSkcButton, ReadDumpButton, LoadDumpButton, ReadAddressButton, WriteAddressButton,
                     CodingButton, MfdSettingsButton, ServiceIntervalButton, SpeedCurveButton, RpmCurveButton, FuelCurveButton,
                     CoolantCurveButton, WarningSoundsButton, IlluminationButton, ModificationsButton, OutputTestsButton, FaultCodesButton })
            button.IsEnabled = !_busy;
        DisconnectButton.IsEnabled = !_busy && _workspace.IsConnected;
        AdditionalSettingsButton.IsEnabled = !_busy && hasDump;
        SaveDumpButton.IsEnabled = !_busy && hasDump;
        WriteChangesButton.IsEnabled = !_busy && _workspace.HasPending;

        string Text(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? none;
    }

    private void SetStatus(string text, bool showProgress = true)
    {
        StatusText.Text = text;
        BusyStatusProgress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshUi();
    }

    private void ShowError(string text)
        => ThemedMessageBox.Show(this, text, L("cluster.main.error.title", "Cluster error"), MessageBoxButton.OK, MessageBoxImage.Error);

    private void Log(string message)
        => ActionLogFile.AppendEntry(_logsDir, "Cluster", message);

    /// <summary>
    /// Runs one command on the kept session, or in a session of its own when none is kept.
    /// </summary>
    private async Task<ClusterRunResult> RunAsync(string command)
    {
        Log("> " + command);
        var result = _session is { IsAlive: true } session
            ? await ClusterRunner.RunAsync(session, command)
            : await ClusterRunner.RunAsync(command, onLine: line => Log("  " + line));
        if (_session is { IsAlive: true } && !string.IsNullOrWhiteSpace(result.StdOut))
            Log(result.StdOut.TrimEnd());
        Log($"exit={result.ExitCode}; timedOut={result.TimedOut}; {result.StdErr}");
        return result;
    }

    /// <summary>
    /// Runs one job with the busy state set; any failure is logged and shown.
    /// </summary>
    private async Task RunJobAsync(string progress, Func<Task> job)
    {
        if (_busy)
            return;
        SetBusy(true);
        SetStatus(progress);
        try
        {
            await job();
        }
        catch (Exception ex)
        {
            Log("Exception: " + ex);
            SetStatus(string.Format(L("cluster.main.status.error", "Error: {0}"), ex.Message), showProgress: false);
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void DropSession()
    {
        if (_session == null)
            return;
        _session.ConnectionLost -= Session_ConnectionLost;
        _session.Dispose();
        _session = null;
    }

    private void Session_ConnectionLost(object? sender, string reason)
    {
        // Raised from the keep-alive, so the window is changed through the dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            DropSession();
            _workspace.IsConnected = false;
            Log("Connection lost: " + reason);
            SetStatus(string.Format(L("cluster.main.status.lost", "Connection to the cluster lost: {0}"), reason), showProgress: false);
            RefreshUi();
        });
    }

    // ── Connection, SKC, one address ──────────────────────────────────────────

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        await RunJobAsync(L("cluster.status.connecting", "Connecting..."), async () =>
        {
            DropSession();
            _workspace.IsConnected = false;
            var startupLog = "";
            if (SettingsStore.Current.ClusterPersistentSession)
            {
                _session = await Kw1281Session.OpenAsync(ConnectionSettings.Port, ConnectionSettings.ClusterBaud, ClusterRunner.UiAddress);
                if (_closed)
                {
                    DropSession();
                    return;
                }
                _session.ConnectionLost += Session_ConnectionLost;
                startupLog = _session.StartupLog;
            }

            var result = await RunAsync("ReadIdent");
            if (result.ExitCode != 0)
            {
                DropSession();
                throw new InvalidOperationException(string.Format(
                    L("cluster.main.connect.failed", "The cluster did not answer.\n\n{0}"), ClusterEepromJobs.Details(result)));
            }

            _identOutput = startupLog + result.StdOut;
            _ident = ClusterIdentParser.Parse(_identOutput);
            _workspace.IsConnected = true;
            SetStatus(string.Format(L("cluster.main.status.connected", "Connected: {0}"), DumpLabel), showProgress: false);
        });
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        DropSession();
        _workspace.IsConnected = false;
        RefreshUi();
        SetStatus(L("cluster.status.disconnected", "Not connected"), showProgress: false);
    }

    private async void ReadSkc_Click(object sender, RoutedEventArgs e)
    {
        await RunJobAsync(L("cluster.main.status.reading_skc", "Reading SKC..."), async () =>
        {
            var result = await RunAsync("GetSKC");
            var skc = result.ExitCode == 0 ? ClusterCommandOutput.FindSkc(result.StdOut) : null;
            if (skc == null)
                throw new InvalidOperationException(string.Format(
                    L("cluster.main.skc.failed", "The cluster gave no SKC.\n\n{0}"), ClusterEepromJobs.Details(result)));
            _skc = skc;
            SetStatus(string.Format(L("cluster.main.status.skc", "SKC: {0}"), skc), showProgress: false);
        });
    }

    private async void ReadAddress_Click(object sender, RoutedEventArgs e)
    {
        if (!ClusterCommandOutput.TryParseAddress(AddressTextBox.Text, out var address))
        {
            ShowError(L("cluster.main.address.invalid", "Enter a decimal address from 0 to 65535."));
            return;
        }

        await RunJobAsync(L("cluster.main.status.reading", "Reading..."), async () =>
        {
            var result = await RunAsync($"ReadEeprom {address}");
            var found = result.ExitCode == 0 ? ClusterCommandOutput.FindEepromValue(result.StdOut) : null;
            if (found == null)
                throw new InvalidOperationException(string.Format(
                    L("cluster.main.address.read_failed", "The cluster gave no value.\n\n{0}"), ClusterEepromJobs.Details(result)));
            ValueTextBox.Text = found.Value.Value;
            SetStatus(string.Format(L("cluster.main.status.address_value", "Address {0}: value {1}"),
                ClusterCommandOutput.FormatAddress(address), found.Value.Value), showProgress: false);
        });
    }

    private async void WriteAddress_Click(object sender, RoutedEventArgs e)
    {
        if (!ClusterCommandOutput.TryParseAddress(AddressTextBox.Text, out var address)
            || !ClusterCommandOutput.TryParseByteValue(ValueTextBox.Text, out var value))
        {
            ShowError(L("cluster.main.address.invalid_write", "Enter a decimal address from 0 to 65535 and a value from 0 to 255."));
            return;
        }

        if (ThemedMessageBox.Show(this,
                string.Format(L("cluster.main.address.confirm", "Write value {1} at address {0} of the cluster?"), ClusterCommandOutput.FormatAddress(address), value),
                L("cluster.main.confirm.title", "Confirm cluster write"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await RunJobAsync(L("cluster.main.status.writing", "Writing..."), async () =>
        {
            var result = await RunAsync($"WriteEeprom {address} {value}");
            if (result.ExitCode != 0 || ClusterCommandOutput.IsWriteFailure(result.StdOut))
                throw new InvalidOperationException(string.Format(
                    L("cluster.write.refused", "The cluster refused the write.\n\n{0}"), ClusterEepromJobs.Details(result)));

            // The value is read back; only a value the cluster kept counts as written.
            var check = await RunAsync($"ReadEeprom {address}");
            var found = check.ExitCode == 0 ? ClusterCommandOutput.FindEepromValue(check.StdOut) : null;
            if (found == null || found.Value.Value != value.ToString(System.Globalization.CultureInfo.InvariantCulture))
                throw new InvalidOperationException(string.Format(
                    L("cluster.write.mismatch", "Read-back differs at address {0}: the cluster did not keep the written value."), address));

            _workspace.UpdateInMemoryBuffers(address, [(byte)value]);
            SetStatus(string.Format(L("cluster.main.status.address_written", "Address {0}: value {1} written and checked."),
                ClusterCommandOutput.FormatAddress(address), value), showProgress: false);
        });
    }

    // ── EEPROM and dump files ─────────────────────────────────────────────────

    private async void ReadDump_Click(object sender, RoutedEventArgs e)
    {
        await RunJobAsync(L("cluster.main.status.reading_eeprom", "Reading the cluster EEPROM..."), async () =>
        {
            var path = Path.Combine(_logsDir, $"cluster_read_{DateTime.Now:yyyyMMdd_HHmmss}.bin");
            await ClusterEepromJobs.ReadIntoAsync(RunAsync, _workspace, path);
            _readDumpPath = path;
            _workspace.DetectedRomId = DetectRomId(_workspace.LastKnownBytes!);
            SetStatus(string.Format(L("cluster.main.status.eeprom_read", "EEPROM read: {0}"), Path.GetFileName(path)), showProgress: false);
        });
    }

    private async void LoadDump_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ConfirmDropPending())
            return;

        var dialog = new OpenFileDialog
        {
            Filter = "BIN dump (*.bin)|*.bin|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            Title = L("cluster.main.action.load_dump", "Open dump")
        };
        if (Directory.Exists(_logsDir))
            dialog.InitialDirectory = _logsDir;
        if (dialog.ShowDialog(this) != true)
            return;

        await RunJobAsync(L("cluster.main.status.loading", "Loading..."), async () =>
        {
            var bytes = await File.ReadAllBytesAsync(dialog.FileName);
            _workspace.ClearPending();
            // The file's bytes are the mirror the editors read and the staging changes, so the
            // dump saved later carries the staged changes.
            _workspace.OfflineDumpBytes = bytes;
            _workspace.OfflineDumpPath = dialog.FileName;
            _workspace.LastKnownBytes = bytes;
            _workspace.LastKnownStart = 0;
            _workspace.DetectedRomId = DetectRomId(bytes);
            _readDumpPath = null;
            SetStatus(string.Format(L("cluster.main.status.dump_loaded", "Dump loaded: {0}"), Path.GetFileName(dialog.FileName)), showProgress: false);
        });
    }

    private bool ConfirmDropPending()
        => !_workspace.HasPending || ThemedMessageBox.Show(this,
            string.Format(L("cluster.main.pending.drop", "{0} staged bytes are not written. Drop them?"), _workspace.PendingCount),
            L("cluster.main.confirm.title", "Confirm cluster write"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private async void SaveDump_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _workspace.LastKnownBytes is not { } source)
            return;

        var dialog = new SaveFileDialog
        {
            Filter = "BIN dump (*.bin)|*.bin",
            DefaultExt = ".bin",
            AddExtension = true,
            FileName = ClusterDumpNaming.BuildFileName(_identOutput),
            OverwritePrompt = true,
            Title = L("cluster.main.action.save_dump", "Save dump")
        };
        if (dialog.ShowDialog(this) != true)
            return;

        await RunJobAsync(L("cluster.main.status.saving", "Saving..."), async () =>
        {
            var dump = (byte[])source.Clone();
            _workspace.ApplyToFullDump(dump);
            await File.WriteAllBytesAsync(dialog.FileName, dump);
            SetStatus(string.Format(L("cluster.main.status.dump_saved", "Dump saved: {0}"), dialog.FileName), showProgress: false);
        });
    }

    private async void WriteChanges_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_workspace.HasPending)
            return;

        if (ThemedMessageBox.Show(this,
                string.Format(L("cluster.main.write.confirm", "Write the staged changes to the cluster?\n\n{0} bytes: {1}"),
                    _workspace.PendingCount, string.Join(", ", _workspace.PendingLabels)),
                L("cluster.main.confirm.title", "Confirm cluster write"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await RunJobAsync(L("cluster.main.status.writing", "Writing..."), async () =>
        {
            var written = await ClusterEepromJobs.WritePendingAsync(RunAsync, _workspace, _logsDir, L);
            SetStatus(string.Format(L("cluster.main.status.written", "Changes written and checked: {0} bytes changed."), written), showProgress: false);
        });
    }

    /// <summary>
    /// ROM id of the cluster from the patch slot of its EEPROM: a valid patch package there
    /// names its ROM in the header (the form the patch catalog uses). Null when the slot holds none.
    /// </summary>
    private static string? DetectRomId(byte[] bytes)
    {
        foreach (var offset in new[] { ClusterPatchHeaderReader.OffsetVwk501, ClusterPatchHeaderReader.OffsetVwk503 })
        {
            if (offset >= bytes.Length)
                continue;
            var validation = ClusterPatchHeaderReader.Validate(bytes[offset..]);
            if (validation.IsValid)
                return ClusterPatchHeaderReader.RomTag(validation.Header!);
        }

        return null;
    }

    // ── Editors ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Stages what an editor applies. The encoder runs on the reader as it is at apply time, so
    /// changes staged a moment before are taken into account. Failures are shown here, because
    /// the editors await this without a catch.
    /// </summary>
    private Task Stage(Func<ClusterDumpReader?, IReadOnlyList<ClusterWriteSet>> build, bool physical = false)
    {
        try
        {
            var reader = physical ? _workspace.Reader : EditorReader;
            var sets = build(reader);
            var staged = ClusterEepromJobs.Stage(_workspace, physical ? null : reader, sets, L);
            var names = string.Join(", ", sets.Select(s => L(s.Key, s.Fallback)).Distinct());
            Log($"Staged {staged} bytes: {names}");
            SetStatus(staged > 0
                ? string.Format(L("cluster.main.status.staged", "Staged: {0}. Write the changes to the cluster or save the dump."), names)
                : string.Format(L("cluster.main.status.unchanged", "No change: {0} already holds these values."), names), showProgress: false);
        }
        catch (Exception ex)
        {
            Log("Stage exception: " + ex);
            ShowError(ex.Message);
        }

        RefreshUi();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows an editor over this window with what the cluster does not support hidden.
    /// </summary>
    private void ShowEditor(Window editor)
    {
        editor.Owner = this;
        ClusterEditorVisibility.Configure(editor, _workspace.SettingsReader, _workspace.DetectedRomId);
        editor.ShowDialog();
        RefreshUi();
    }

    private void Coding_Click(object sender, RoutedEventArgs e)
    {
        var reader = EditorReader;
        var coding = reader is { } d ? ClusterDumpValues.ReadCoding(d) : null;
        var dumpCoding = reader is { } i ? ClusterDumpValues.ReadIdent(i).Coding : null;
        var raw = _workspace.Reader;
        ShowEditor(new ClusterCodingWindow(
            DumpLabel,
            !string.IsNullOrEmpty(dumpCoding) ? dumpCoding : _ident?.Coding ?? "",
            _ident?.WorkshopCode ?? (raw is { } w ? ClusterDumpValues.ReadWorkshopCodeText(w) : null) ?? "",
            coding?.ExtraOptions,
            coding?.CountryVariant,
            coding?.ImpulseSelector,
            coding?.ServiceInterval,
            b => Stage(s => ClusterSettingsEncoder.ExtraOptionsForProfile(s, b)),
            b => Stage(_ => ClusterSettingsEncoder.CountryVariant(b)),
            b => Stage(s => ClusterSettingsEncoder.ImpulsePreset(s, b)),
            b => Stage(_ => ClusterSettingsEncoder.ServiceIntervalByte(b)),
            reader is { } p ? ClusterCodingProfile.Impulses(p) : null,
            reader,
            text => Stage(s => CodingWriteSets(s, text))));
    }

    /// <summary>
    /// The whole five-digit coding as the four coding bytes; nothing when the text is not a valid
    /// coding or one of its parts cannot be written, so a coding is never half staged.
    /// </summary>
    private static IReadOnlyList<ClusterWriteSet> CodingWriteSets(ClusterDumpReader? reader, string text)
    {
        if (!ClusterSoftwareCoding.TryParse(text, out var coding) || !coding.IsValid)
            return [];
        var parts = new[]
        {
            ClusterSettingsEncoder.ExtraOptionsForProfile(reader, coding.ExtraOptions),
            ClusterSettingsEncoder.CountryVariant(coding.CountryVariant),
            ClusterSettingsEncoder.ImpulsePreset(reader, coding.ImpulseSelector),
            ClusterSettingsEncoder.ServiceIntervalByte(coding.ServiceInterval),
        };
        return parts.Any(p => p.Count == 0) ? [] : parts.SelectMany(p => p).ToList();
    }

    private void MfdSettings_Click(object sender, RoutedEventArgs e)
    {
        var mfd = EditorReader is { } d ? ClusterDumpValues.ReadMfdSettings(d) : null;
        ShowEditor(new ClusterMfdSettingsWindow(
            DumpLabel,
            mfd?.FrostWarningActive,
            mfd?.FrostWarningTempC,
            (active, tempC) => Stage(s => ClusterSettingsEncoder.FrostWarning(s, active, tempC)),
            mfd?.DistanceToEmpty,
            mfd?.WelcomeMessage,
            mfd?.FuelConsumptionAtStandstill,
            (distance, welcome, standstill) => Stage(s => ClusterSettingsEncoder.Features(s, distance, welcome, standstill)),
            mfd?.MdaBrightnessActive,
            mfd?.MdaBrightnessPercent,
            (active, percent) => Stage(s => ClusterSettingsEncoder.MdaBrightness(s, active, percent))));
    }

    private void ServiceInterval_Click(object sender, RoutedEventArgs e)
    {
        var service = EditorReader is { } d ? ClusterDumpValues.ReadServiceInterval(d) : null;
        ShowEditor(new ClusterServiceIntervalWindow(
            DumpLabel,
            service?.MinKm,
            service?.MaxKm,
            service?.Days,
            service?.WarningKm,
            (km, days) => Stage(_ => ClusterSettingsEncoder.ServiceIntervalMode(km, days)),
            (minKm, maxKm, days) => Stage(_ => ClusterSettingsEncoder.ServiceIntervalIndividual(minKm, maxKm, days)),
            warningKm => Stage(_ => ClusterSettingsEncoder.ServiceWarning(warningKm))));
    }

    private void SpeedCurve_Click(object sender, RoutedEventArgs e)
    {
        var curve = EditorReader is { } d ? ClusterDumpValues.ReadSpeedCurve(d) : null;
        ShowEditor(new ClusterSpeedCurveWindow(
            DumpLabel,
            curve?.Speed,
            curve?.Steps,
            (speed, steps) => Stage(s => ClusterSettingsEncoder.SpeedCurve(s, speed, steps))));
    }

    private void RpmCurve_Click(object sender, RoutedEventArgs e)
    {
        var curve = EditorReader is { } d ? ClusterDumpValues.ReadRpmCurve(d) : null;
        ShowEditor(new ClusterRpmCurveWindow(
            DumpLabel,
            curve?.Rpm,
            curve?.Steps,
            (rpm, steps) => Stage(_ => ClusterSettingsEncoder.RpmCurve(rpm, steps))));
    }

    private void FuelCurve_Click(object sender, RoutedEventArgs e)
    {
        var fuel = EditorReader is { } d ? ClusterDumpValues.ReadFuelSettings(d) : null;
        ShowEditor(new ClusterFuelCurveWindow(
            DumpLabel,
            fuel?.ShiftLiters,
            liters => Stage(_ => ClusterSettingsEncoder.FuelShift(liters)),
            fuel?.WarningLiters,
            liters => Stage(_ => ClusterSettingsEncoder.FuelWarning(liters))));
    }

    private void CoolantCurve_Click(object sender, RoutedEventArgs e)
    {
        var coolant = EditorReader is { } d ? ClusterDumpValues.ReadCoolantSettings(d) : null;
        ShowEditor(new ClusterCoolantCurveWindow(
            DumpLabel,
            coolant?.FromC,
            coolant?.ToC,
            coolant?.IsLinear,
            (fromC, toC, isLinear) => Stage(_ => ClusterSettingsEncoder.CoolantSettings(fromC, toC, isLinear))));
    }

    private void WarningSounds_Click(object sender, RoutedEventArgs e)
    {
        var reader = EditorReader;
        var sounds = reader is { } d ? ClusterDumpValues.ReadWarningSounds(d) : null;
        ShowEditor(new ClusterWarningSoundsWindow(
            DumpLabel,
            sounds?.SpeedWarning,
            sounds?.ForgottenLight,
            sounds?.VolumeBeepPercent,
            sounds?.FrequencyBeep,
            sounds?.VolumeChimePercent,
            sounds?.FrequencyChime,
            (speed, light, beepVolume, beepFrequency, chimeVolume, chimeFrequency) => Stage(s =>
                ClusterSettingsEncoder.WarningSounds(s, speed, light, beepVolume, beepFrequency, chimeVolume, chimeFrequency)),
            reader is { } c ? ClusterDumpValues.ReadCoding(c).CountryVariant : null));
    }

    private void Illumination_Click(object sender, RoutedEventArgs e)
    {
        var brightness = EditorReader is { } d ? ClusterDumpValues.ReadIlluminationBrightness(d) : null;
        ShowEditor(new ClusterIlluminationBrightnessWindow(
            DumpLabel,
            brightness?.Needles,
            brightness?.Scales,
            brightness?.Displays,
            (needles, scales, displays) => Stage(s => ClusterSettingsEncoder.IlluminationBrightness(s, needles, scales, displays))));
    }

    private void Modifications_Click(object sender, RoutedEventArgs e)
    {
        var reader = EditorReader;
        var raw = _workspace.Reader;
        var rom = _workspace.DetectedRomId;
        var mods = reader is { } d ? ClusterDumpValues.ReadModifications(d) : null;

        // Catalog patches are offered only when unlocked, and only those made for this ROM.
        var patches = HiddenFeatureAccess.IsClusterPatchesUnlocked(SettingsStore.Current) && rom != null
            ? ClusterPatchCatalog.All.Where(p => p.IsVerified && string.Equals(p.RomId, rom, StringComparison.OrdinalIgnoreCase)).ToList()
            : [];
        ClusterPatchDefinition? Patch(ClusterPatchKind kind) => patches.FirstOrDefault(p => p.Kind == kind);
        var standard = Patch(ClusterPatchKind.NeedleSweep);
        var staging = Patch(ClusterPatchKind.LedStaging);
        var fullsweep = Patch(ClusterPatchKind.LedFullSweep);
        var sweepOff = Patch(ClusterPatchKind.NeedleSweepOff);
        var cruise = Patch(ClusterPatchKind.CruiseControlLed);
        var sweepState = ReadSweepState(raw, standard, staging, fullsweep);
        bool? cruiseActive = cruise == null ? null : ClusterPatchStatusReader.Get(cruise, raw) switch
        {
            PatchActiveStatus.Active => true,
            PatchActiveStatus.NotActive => false,
            _ => null,
        };

        // The icon byte is offered only where the encoder would write it.
        var iconWritable = ClusterSettingsEncoder.VehicleIconForLayout(reader, 0, rom).Count > 0;

        ShowEditor(new ClusterModificationsAdjustmentsWindow(
            DumpLabel,
            standard != null, staging != null, fullsweep != null, sweepOff != null,
            sweepState,
            choice =>
            {
                var patch = choice switch
                {
                    ClusterModificationsAdjustmentsWindow.NeedlesweepChoice.Standard => standard,
                    ClusterModificationsAdjustmentsWindow.NeedlesweepChoice.LedStaging => staging,
                    ClusterModificationsAdjustmentsWindow.NeedlesweepChoice.Fullsweep => fullsweep,
                    // Off writes the off patch only over an active sweep; without one the bytes stay.
                    _ => sweepState is NeedlesweepState.Standard or NeedlesweepState.LedStaging or NeedlesweepState.Fullsweep ? sweepOff : null,
                };
                return patch == null ? Task.CompletedTask : StagePatch(patch, patch.Bytes);
            },
            cruise != null,
            cruiseActive,
            cruise == null ? null : on => on ? StagePatch(cruise, cruise.Bytes)
                : cruise.ExpectedOldBytes is { } old ? StagePatch(cruise, old) : Task.CompletedTask,
            mods?.GlowPlugLight,
            on => Stage(s => ClusterSettingsEncoder.GlowPlug(s, on)),
            mods?.WheelSpeedSignal,
            on => Stage(s => ClusterSettingsEncoder.SpeedSignal(s, on)),
            mods?.GearDisplayInMfa,
            mods?.BrakePedalInFis,
            (gear, brake) => Stage(s => ClusterSettingsEncoder.AutoTransmission(s, gear, brake)),
            mods?.OutsideTempViaCan,
            mods?.NaviViaCan,
            mods?.DoorStatusViaCan,
            (outside, navi, door) => Stage(s => ClusterSettingsEncoder.SignalInputs(s, outside, navi, door)),
            iconWritable ? reader!.Value.Byte(503) : null,
            icon => Stage(s => ClusterSettingsEncoder.VehicleIconForLayout(s, icon, rom))));
    }

    /// <summary>
    /// Which sweep patch the dump holds: the active one, Off when each is readable and none is
    /// active, Unknown when a patch area cannot be read or no sweep patch fits this ROM.
    /// </summary>
    private static NeedlesweepState ReadSweepState(ClusterDumpReader? raw, ClusterPatchDefinition? standard,
        ClusterPatchDefinition? staging, ClusterPatchDefinition? fullsweep)
    {
        var any = false;
        foreach (var (patch, state) in new[] { (standard, NeedlesweepState.Standard), (staging, NeedlesweepState.LedStaging), (fullsweep, NeedlesweepState.Fullsweep) })
        {
            if (patch == null)
                continue;
            any = true;
            var status = ClusterPatchStatusReader.Get(patch, raw);
            if (status == PatchActiveStatus.Active)
                return state;
            if (status == PatchActiveStatus.Unknown)
                return NeedlesweepState.Unknown;
        }

        return any ? NeedlesweepState.Off : NeedlesweepState.Unknown;
    }

    /// <summary>
    /// Catalog offsets are EEPROM addresses, so the patch is staged without the layout.
    /// </summary>
    private Task StagePatch(ClusterPatchDefinition patch, byte[] bytes)
        => Stage(raw =>
        [
            new ClusterWriteSet("cluster.patches.kind." + patch.Kind, ClusterPatchStatusReader.KindLabel(patch.Kind, L),
                new ClusterWriteBlock(patch.DefaultOffset, ClusterPatchStatusReader.PrepareBytes(patch, raw, patch.DefaultOffset, bytes))),
        ], physical: true);

    private void AdditionalSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace.Layout is not { } layout)
        {
            ShowError(L("cluster.main.no_layout", "Read the EEPROM or open a dump of a known cluster first."));
            return;
        }

        ShowEditor(new ClusterAdditionalSettingsWindow(
            layout,
            () => _workspace.Reader,
            (field, value) =>
            {
                // The window shows a failure in its own status line, so it is passed on here.
                var raw = _workspace.Reader ?? throw new InvalidOperationException(L("cluster.main.no_layout", "Read the EEPROM or open a dump of a known cluster first."));
                var blocks = field.Prepare(raw, value);
                if (blocks.Count > 0)
                    ClusterEepromJobs.Stage(_workspace, null, [new ClusterWriteSet(field.Id, field.Name, [.. blocks])], L);
                RefreshUi();
                return Task.CompletedTask;
            }));
    }

    private void OutputTests_Click(object sender, RoutedEventArgs e)
    {
        // The kept session is shared; without one the window opens its own.
        ShowEditor(_session is { IsAlive: true } session ? new ClusterOutputTestsWindow(session) : new ClusterOutputTestsWindow());
    }

    private void FaultCodes_Click(object sender, RoutedEventArgs e)
    {
        ShowEditor(_session is { IsAlive: true } session ? new FaultCodesWindow(session) : new FaultCodesWindow());
    }

    // ── Top bar ───────────────────────────────────────────────────────────────

    private static void ApplyTheme(string source)
    {
        var app = Application.Current;
        if (app is null) return;

        var merged = app.Resources.MergedDictionaries;
        // Theme dictionaries are recognised by the "Themes/Theme." prefix of their source; one is
        // merged at a time.
        var old = merged.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.StartsWith("Themes/Theme.", StringComparison.OrdinalIgnoreCase));
        if (old != null) merged.Remove(old);
        merged.Add(new ResourceDictionary { Source = new Uri(source, UriKind.Relative) });
    }

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // With no saved theme the current one counts as dark, so the first toggle goes to the
        // light theme.
        var current = SettingsStore.Current.Theme ?? "Themes/Theme.Dark.xaml";
        var next = current.Contains("Light", StringComparison.OrdinalIgnoreCase)
            ? "Themes/Theme.Dark.xaml"
            : "Themes/Theme.Light.xaml";

        ApplyTheme(next);
        SettingsStore.Current.Theme = next;
        SettingsStore.Save();
        ApplyTexts();
        RefreshUi();
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        var picker = new LanguagePickerWindow(LocalizationManager.Instance.CurrentLanguageCode)
        {
            Owner = this
        };

        if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedLanguageCode))
            return;

        // The language is switched first so that ApplyTexts reads the new strings.
        LocalizationManager.Instance.SetLanguage(picker.SelectedLanguageCode!, App.LangDir);
        SettingsStore.Current.Language = picker.SelectedLanguageCode;
        SettingsStore.Save();
        ApplyTexts();
        RefreshUi();
    }

    private void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        App.SwitchMode(this);
    }

    private void AdvancedSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AdvancedSettingsWindow
        {
            Owner = this
        };

        if (dlg.ShowDialog() != true)
            return;

        // The settings dialog may have changed the theme, so it is applied again here.
        var theme = SettingsStore.Current.Theme;
        if (!string.IsNullOrWhiteSpace(theme))
            ApplyTheme(theme);

        _logsDir = ClusterRunner.DumpDirectory;
        ApplyTexts();
        RefreshUi();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // ── Auto-update ───────────────────────────────────────────────────────────

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var info = await UpdateChecker.CheckAsync();
            if (info == null) return;
            UpdateManager.SetAvailableUpdate(info);

            // The update button and the progress and download handlers are wired only when the
            // hidden feature is unlocked. The banner below is shown in every case.
            if (HiddenFeatureAccess.IsUnlocked(SettingsStore.Current))
            {
                string btnLabel = UpdateManager.IsReadyToInstall
                    ? L("update.installLabel", "⬆ Установить")
                    : L("update.updateLabel", "⬆ Обновление");
                UpdateAvailableBtn.Content = btnLabel + " " + info.Version;
                UpdateAvailableBtn.Visibility = Visibility.Visible;

                UpdateManager.ProgressChanged += OnUpdateProgress;
                UpdateManager.DownloadCompleted += OnUpdateDownloadCompleted;

                if (SettingsStore.Current.AutoUpdate)
                    UpdateManager.StartDownloadInBackground(info);
            }

            UpdateBannerText.Text = string.Format(L("update.banner", "Доступно обновление {0}"), info.Version);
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

    private void OnUpdateProgress(double pct)
    {
        // Progress may be reported from a background thread, so the button text is changed through
        // the dispatcher.
        Dispatcher.InvokeAsync(() =>
            UpdateAvailableBtn.Content = string.Format(L("update.progress", "⬆ Обновление {0:F0}%"), pct));
    }

    private void OnUpdateDownloadCompleted()
    {
        Dispatcher.InvokeAsync(() =>
        {
            var ver = UpdateManager.AvailableUpdate?.Version ?? "";
            UpdateAvailableBtn.Content = string.Format(L("update.installBtn", "⬆ Установить {0}"), ver);
            // The install is deferred to exit only while AutoUpdate is on.
            if (SettingsStore.Current.AutoUpdate)
                UpdateManager.DeferInstallOnExit();
        });
    }

    private void UpdateAvailableBtn_Click(object sender, RoutedEventArgs e)
    {
        var info = UpdateManager.AvailableUpdate;
        if (info == null) return;
        var win = new UpdateWindow(info) { Owner = this };
        win.ShowDialog();
        if (UpdateManager.IsReadyToInstall)
            UpdateAvailableBtn.Content = string.Format(L("update.installBtn", "⬆ Установить {0}"), info.Version);
    }

    private void UpdateExpand_Click(object sender, RoutedEventArgs e)
    {
        bool expanded = UpdateNotesPanel.Visibility == Visibility.Visible;
        UpdateNotesPanel.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        UpdateExpandBtn.Content = expanded ? L("update.details", "▼ Подробнее") : L("update.collapse", "▲ Свернуть");
    }

    private void UpdateDismiss_Click(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
    }
}
