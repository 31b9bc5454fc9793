/*
 * Reads and edits the coding of a comfort control module over KW1281, and adds tools for mirror
 * folding, comfort closing from the remote and a mirror security-fold patch. Every controller
 * command goes through RunKw1281Async. Reads are DumpEeprom commands that write a file into the
 * logs folder, which is then read back. Coding bytes are kept in two maps: a shadow map that the
 * tagged checkboxes and combo boxes edit, and an original map holding what was last read.
 * WriteChangesAsync writes the difference between the two and then reads the controller again. The
 * _busy, _mirrorPatchBusy and _uiUpdating flags are shared by all operations: the first two keep
 * controller operations from overlapping, and the third stops control events from writing back
 * while code is setting the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.Core.Patches;
using Comfort.Core.Profiles;
using Comfort.Core.Settings;
using Comfort.UI;

using Microsoft.Win32;

namespace Comfort.Modules.Comfort.Windows;

/// <summary>
/// Window of the comfort control module: coding, mirror folding, remote comfort closing and the mirror security-fold patch.
/// </summary>
public partial class ComfortWindow : Window
{
    /// <summary>
    /// Door board version passed to MirrorPatchPresenter when it judges whether a scan result can
    /// be used and explains why not.
    /// </summary>
    private const string SupportedDoorBoardVersion = "0202";

    /// <summary>
    /// Created on first use by the MirrorPatch property.
    /// </summary>
    private MirrorPatchService? _mirrorPatch;
    /// <summary>
    /// Code address found by the last usable scan. While it is null, ApplyMirrorPatch_Click refuses
    /// to run and the apply button stays disabled outside debug mode.
    /// </summary>
    private int? _mirrorPatchCodeAddress;
    /// <summary>
    /// Set while the patch is being probed or applied. Read, write and mirror-fold operations
    /// return early while it is set.
    /// </summary>
    private bool _mirrorPatchBusy;
    /// <summary>
    /// Once true, EnsureMirrorPatchProbedAsync does not scan again for the life of the window. It
    /// is also set when the probe is skipped because the driver door module is absent.
    /// </summary>
    private bool _mirrorPatchProbed;
    private bool _mirrorPatchNeedsWrites;
    /// <summary>
    /// Null when the safe-mode byte could not be read. Anything other than true keeps the apply
    /// button disabled outside debug mode.
    /// </summary>
    private bool? _mirrorSafeEnabled;

    private readonly CcmFamily _family;
    private readonly string _logsDir;
    private readonly bool _autoReadEeprom;
    private readonly Kw1281Session? _session;
    /// <summary>
    /// While true, control change handlers ignore events, so values set by code are not logged or
    /// written back into the shadow bytes as user edits.
    /// </summary>
    private bool _uiUpdating;
    /// <summary>
    /// Set only through SetBusy, around EEPROM reads, writes and mirror-fold operations.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Records the dump file of the latest read or load. It is also set when a range dump fails.
    /// </summary>
    private string? _lastDumpPath;
    /// <summary>
    /// Null until a mirror-fold check has read this side. It is cleared whenever coding is read or
    /// a dump is loaded.
    /// </summary>
    private MirrorFoldStatus? _mirrorFoldDriverStatus;
    private MirrorFoldStatus? _mirrorFoldPassengerStatus;
    /// <summary>
    /// Comfort-close state the user asked for on the remote checkbox. Null means no request. While
    /// set, it overrides the state computed from the bytes and causes door writes to be planned. It
    /// is cleared after a fresh door read and after all door writes are verified.
    /// </summary>
    private bool? _fobDoorsTarget;

    /// <summary>
    /// Coding-copy mismatches reported by the last dump. CodingWritePlanner uses them to decide
    /// whether a write must be blocked.
    /// </summary>
    private IReadOnlyList<CcmCodingCopyMismatch> _codingMismatches = Array.Empty<CcmCodingCopyMismatch>();
    /// <summary>
    /// Edited coding values keyed by coding byte index (0 to GetMaxByteIndex). A missing index
    /// reads as 0 through GetShadowByte.
    /// </summary>
    private readonly Dictionary<int, byte> _shadowCodingBytes = new();
    /// <summary>
    /// Values as last read from the controller. A dump loaded from file never changes them, so a
    /// write is always planned against the controller's real contents.
    /// </summary>
    private readonly Dictionary<int, byte> _originalCodingBytes = new();
    /// <summary>
    /// One byte per door that answered the comfort-close read. Doors that are absent or did not
    /// answer have no entry.
    /// </summary>
    private readonly Dictionary<CcmCodingUnit, byte> _fobDoorBytes = new();
    /// <summary>
    /// Doors skipped by the last mirror-fold read because their module is not installed. The status
    /// texts show "not installed" for them.
    /// </summary>
    private readonly List<CcmCodingUnit> _mirrorFoldSkippedDoors = new();

    public event Action<string>? LogRequested;

    public event Action<CarProfile>? ActiveProfileChanged;

    public CarProfile? ActiveProfile { get; set; }

    public bool IsLicensed { get; set; }

    public bool IsDebugMode { get; set; }

    /// <summary>
    /// ResolveConnectionSettings puts this back to 46 whenever it is zero or negative.
    /// </summary>
    public int ControllerAddress { get; set; } = 46;

    public IReadOnlyList<CcmDoorModule>? DoorModules { get; set; }

    /// <summary>
    /// Passes an empty family string to the main constructor, with default logs folder, auto-read
    /// on and no shared session.
    /// </summary>
    public ComfortWindow()
        : this("", null, true, null)
    {
    }

    public ComfortWindow(string family, string? logsDir = null, bool autoReadEeprom = true, Kw1281Session? session = null)
    {
        InitializeComponent();
        _session = session;
        // A blank or null logs folder falls back to a "logs" folder next to the application.
        _logsDir = !string.IsNullOrWhiteSpace(logsDir) ? logsDir : Path.Combine(AppContext.BaseDirectory, "logs");
        // Failure to create the folder is ignored here. Later dump and patch file writes into it
        // would then fail inside their own error handling.
        try
        {
            Directory.CreateDirectory(_logsDir);
        }
        catch
        {
        }

        _autoReadEeprom = autoReadEeprom;
        Log($"ComfortWindow ctor, family='{family}', logsDir='{_logsDir}', autoRead={_autoReadEeprom}");
        // The raw family string is logged before it is parsed. Parsing can yield Unknown, and that
        // case disables reading and writing.
        _family = CcmFamilies.Parse(family);

        // This work runs at Loaded rather than in the constructor, so IsDebugMode,
        // ControllerAddress, DoorModules and ActiveProfile assigned before the window is shown are
        // already in effect. The order matters: controls are hidden by family before any read
        // fills them.
        Loaded += async (_, __) =>
        {
            Log("ComfortWindow Loaded");
            ResolveConnectionSettings();
            Log($"Connection resolved on load: Port={ConnectionSettings.Port}, Baud={ConnectionSettings.Baud}, Addr={ControllerAddress}");
            ApplyFamilyUiRules();
            ApplyMirrorPatchUiRules();
            Log("Family detected: " + FamilyText());
            RefreshMirrorFoldUi();

            if (_family == CcmFamily.Unknown)
            {
                SetStatus(L("comfort.status.family_unknown_read_hint", "Family unknown. Click Read EEPROM."), null, false);
                return;
            }

            if (_autoReadEeprom)
            {
                await ReadEepromAndFillUiAsync();
            }
            else
            {
                SetStatus(L("comfort.status.auto_read_disabled", "Auto-read disabled (debug forced family). Click Read EEPROM."), null, false);
            }
        };
    }

    /// <summary>
    /// The service reads through DumpEepromRangeAsync, with files tagged "mirror_patch", and writes
    /// through WriteMirrorBytesAsync. Both go through the same KW1281 path as the rest of the
    /// window.
    /// </summary>
    private MirrorPatchService MirrorPatch =>
        _mirrorPatch ??= new MirrorPatchService(
            (start, length) => DumpEepromRangeAsync(start, length, "mirror_patch"),
            WriteMirrorBytesAsync,
            Log);

    // The card starts hidden; it is shown after a successful probe (or in debug mode).
    private void ApplyMirrorPatchUiRules()
    {
        MirrorSecurityFoldCard.Visibility = Visibility.Collapsed;
        // This only logs. The card stays collapsed for every family until
        // EnsureMirrorPatchProbedAsync decides to show it.
        if (_family != CcmFamily.CCM_1C0 && !IsDebugMode)
        {
            Log("Mirror security-fold patch hidden: family=" + FamilyText() + " (1C0 only).");
        }
    }

    /// <summary>
    /// Called without awaiting when the Mirrors tab is selected, and after a coding read finishes
    /// while that tab is open. The order of the guards matters. A busy window returns without
    /// marking the probe done, so the call that follows the read retries it. A family other than
    /// 1C0 outside debug mode also returns unmarked. A missing driver door marks the probe done, so
    /// it is never retried.
    /// </summary>
    private async Task EnsureMirrorPatchProbedAsync()
    {
        // In debug mode the card appears at once with placeholder texts, so the apply button can
        // be used even if the scan fails.
        if (IsDebugMode && MirrorSecurityFoldCard.Visibility != Visibility.Visible)
        {
            ShowMirrorPatchPlaceholders();
            RefreshMirrorPatchButton();
            Log("Mirror security-fold patch shown before probe: debug mode is on.");
        }

        if (_mirrorPatchProbed || _mirrorPatchBusy)
        {
            return;
        }

        if (_family != CcmFamily.CCM_1C0 && !IsDebugMode)
        {
            return;
        }

        if (!IsDebugMode && !CcmDoorModules.MayBePresent(DoorModules, CcmCodingUnit.DoorFrontLeft))
        {
            Log("Mirror security-fold probe skipped: the driver door module (42) is not installed (comfort module identification).");
            _mirrorPatchProbed = true;
            return;
        }

        if (_busy)
        {
            Log("Mirror security-fold probe postponed: the window is busy reading EEPROM.");
            return;
        }

        // Setting this flag blocks EEPROM reads, writes and mirror-fold actions until the scan
        // completes.
        _mirrorPatchBusy = true;
        try
        {
            SetStatus(L("patches.status.readingDump", "Reading EEPROM dump…"), null, true);
            MirrorScanResult scan = await MirrorPatch.ScanAsync();
            // The user setting MirrorPatchIgnoreCompatibility is passed along, so the presenter
            // can accept a door version other than SupportedDoorBoardVersion.
            MirrorPatchSummary summary = MirrorPatchPresenter.Describe(
                scan,
                SupportedDoorBoardVersion,
                L,
                SettingsStore.Current.MirrorPatchIgnoreCompatibility);

            if (!summary.IsUsable)
            {
                Log(MirrorPatchPresenter.UnusableReason(scan, SupportedDoorBoardVersion));
                // Outside debug mode an unusable result leaves the card hidden and the probe
                // unmarked, so the next visit to the tab scans again.
                if (!IsDebugMode)
                {
                    Log("Mirror security-fold patch hidden (debug mode is off).");
                    SetStatus(L("comfort.footer", "Ready."), null, false);
                    return;
                }
            }

            _mirrorPatchCodeAddress = scan.CodeAddress;
            _mirrorPatchNeedsWrites = scan.NeedsWrites;
            // The safe-mode byte is read only after a scan that is usable, or that debug mode lets
            // through.
            _mirrorSafeEnabled = await ReadSafeEnabledAsync();

            MirrorPatchDoorText.Text = summary.DoorText;
            MirrorPatchDetectedText.Text = summary.DetectedText;
            UpdateMirrorSafeTexts();
            MirrorSecurityFoldCard.Visibility = Visibility.Visible;
            _mirrorPatchProbed = true;

            Log($"Mirror security-fold patch available: door '{scan.DoorIdent}', " + $"patch enabled={scan.PatchEnabled}, safe={_mirrorSafeEnabled}.");
            SetStatus(L("comfort.footer", "Ready."), null, false);
        }
        catch (Exception ex)
        {
            Log("Mirror security-fold probe error: " + ex);
            // The probe stays unmarked after an exception, so it is retried on the next visit to
            // the tab.
            SetStatus(string.Format(L("patches.status.error", "Error: {0}"), ex.Message), null, false);
        }
        finally
        {
            _mirrorPatchBusy = false;
            // Runs on every exit, including the early return above, so the button always reflects
            // the cleared busy flag.
            RefreshMirrorPatchButton();
        }
    }

    private void ShowMirrorPatchPlaceholders()
    {
        MirrorPatchDoorText.Text = L("comfort.mirrors.patch.door_unknown", "not detected");
        MirrorPatchDetectedText.Text = L("patches.mirror.detected.none", "not detected");
        UpdateMirrorSafeTexts();
        MirrorSecurityFoldCard.Visibility = Visibility.Visible;
    }

    private void UpdateMirrorSafeTexts()
    {
        MirrorPatchPresenter.MirrorSafeTexts texts = MirrorPatchPresenter.DescribeSafeState(_mirrorSafeEnabled, L);
        MirrorPatchSafeText.Text = texts.State;
        MirrorPatchHintText.Text = texts.Hint;
    }

    /// <summary>
    /// Dumps as many bytes as PatchHelper.SafeOffAddresses has entries, starting at its first
    /// address, but judges only the first byte. An empty dump or any exception gives null, which
    /// keeps the apply button disabled outside debug mode.
    /// </summary>
    private async Task<bool?> ReadSafeEnabledAsync()
    {
        try
        {
            byte[] bytes = await DumpEepromRangeAsync(PatchHelper.SafeOffAddresses[0], PatchHelper.SafeOffAddresses.Length, "mirror_safe");
            if (bytes.Length == 0)
            {
                return null;
            }

            bool safe = PatchHelper.IsSafeEnabled(bytes[0]);
            Log($"Mirror patch: coding byte at {PatchHelper.SafeOffAddresses[0]} = 0x{bytes[0]:X2}, safe={safe}.");
            return safe;
        }
        catch (Exception ex)
        {
            Log("Mirror patch: safe-mode read failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Outside debug mode, all three patch facts must hold: a code address is known, the scan
    /// reported that writes are needed, and the safe byte read as enabled. For example, once a
    /// patch is applied, _mirrorPatchNeedsWrites becomes false and the button turns off. In debug
    /// mode only the two busy flags matter.
    /// </summary>
    private void RefreshMirrorPatchButton()
    {
        ApplyMirrorPatchButton.IsEnabled = !_mirrorPatchBusy
            && !_busy
            && (IsDebugMode || (_mirrorPatchCodeAddress.HasValue && _mirrorPatchNeedsWrites && _mirrorSafeEnabled == true));
    }

    private async void ApplyMirrorPatch_Click(object sender, RoutedEventArgs e)
    {
        if (_mirrorPatchBusy)
        {
            return;
        }

        // Checked before the debug exemption, so even in debug mode the patch cannot run until a
        // scan has found a code address.
        if (!_mirrorPatchCodeAddress.HasValue)
        {
            ThemedMessageBox.Show(
                this,
                L("patches.mirror.status.doorNotResponding", "The driver door module is not responding."),
                L("patches.mirror.title", "Mirror folding"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Outside debug mode this silently refuses when safe mode is off or unknown. The button is
        // normally disabled in that state anyway.
        if (_mirrorSafeEnabled != true && !IsDebugMode)
        {
            return;
        }

        _mirrorPatchBusy = true;
        RefreshMirrorPatchButton();
        try
        {
            string body = L("patches.mirror.confirm.body", "Apply the mirror folding patch?");
            // When the module is coded for right-hand drive, the offending coding byte is shown in
            // hex and the warning is placed above the normal question.
            byte? rightHandDrive = await MirrorPatch.CheckRightHandDriveAsync();
            if (rightHandDrive.HasValue)
            {
                body = string.Format(
                           L("patches.mirror.warn.rhd", "WARNING: coding byte 0x{0} - the module is coded for right-hand drive."),
                           rightHandDrive.Value.ToString("X2", CultureInfo.InvariantCulture))
                       + Environment.NewLine + Environment.NewLine + body;
            }

            if (ThemedMessageBox.Show(this, body, L("patches.mirror.confirm.title", "Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Each step the service reports is turned into status text, so the user sees progress
            // during the writes.
            MirrorApplyState result = await MirrorPatch.ApplyAsync(
                _mirrorPatchCodeAddress.Value,
                step => SetStatus(MirrorPatchPresenter.StepText(step, L), null, true));

            // A null failure text means the apply succeeded. Any other text is shown, and the
            // success bookkeeping below is skipped.
            string? failure = MirrorPatchPresenter.FailureText(result, L);
            if (failure != null)
            {
                SetStatus(failure, null, false);
                return;
            }

            // Once applied, no further writes are needed, which disables the button outside debug
            // mode.
            _mirrorPatchNeedsWrites = false;
            MirrorPatchDetectedText.Text = L("patches.mirror.detected.enabled", "(patch enabled)");
            SetStatus(
                string.Format(
                    L("patches.status.patchAppliedAt", "Patch was successfully applied at 0x{0}."),
                    _mirrorPatchCodeAddress.Value.ToString("X4", CultureInfo.InvariantCulture)),
                null,
                false);
        }
        catch (Exception ex)
        {
            SetStatus(string.Format(L("patches.status.error", "Error: {0}"), ex.Message), null, false);
            Log("Mirror patch apply error: " + ex);
        }
        finally
        {
            _mirrorPatchBusy = false;
            RefreshMirrorPatchButton();
        }
    }

    /// <summary>
    /// LoadEeprom takes its data from a file, so the bytes are first saved in the logs folder under
    /// a name built from the address and length. A failed command throws IOException, so
    /// MirrorPatchService sees the failure instead of a silent return.
    /// </summary>
    private async Task WriteMirrorBytesAsync(int address, byte[] data)
    {
        string path = Path.Combine(_logsDir, MirrorPatchPresenter.BuildWriteFileName(address, data.Length));
        await File.WriteAllBytesAsync(path, data, CancellationToken.None);
        Log(MirrorPatchPresenter.DescribeWrite(address, data));

        (bool success, string output) = await RunKw1281Async($"LoadEeprom {address} \"{path}\"");
        if (!success)
        {
            throw new IOException($"LoadEeprom at 0x{address:X4} failed. {output}");
        }
    }

    /// <summary>
    /// Only the controller address is normalized here. Port and baud rate come from
    /// ConnectionSettings and are just logged.
    /// </summary>
    private void ResolveConnectionSettings()
    {
        if (ControllerAddress <= 0)
        {
            ControllerAddress = 46;
        }

        Log($"Connection: {ConnectionSettings.Port} {ConnectionSettings.Baud} addr={ControllerAddress}");
    }

    /// <summary>
    /// Never throws. Any exception, from leasing the session or from the command, becomes (false,
    /// message). The address is supplied by the lease, so callers pass the command without it. When
    /// a shared session was given to the constructor, the lease uses it; otherwise it opens its
    /// own, as the "own"/"shared" log shows.
    /// </summary>
    private async Task<(bool Success, string Output)> RunKw1281Async(string commandWithoutAddress)
    {
        try
        {
            using ComfortSessionLease lease = await ComfortSessionLease.AcquireAsync(_session, ControllerAddress, CancellationToken.None);
            string output = await lease.Session.RunCommandAsync(commandWithoutAddress, CancellationToken.None);
            Log("Run (" + (lease.IsOwned ? "own" : "shared") + " session): " + commandWithoutAddress);
            if (!string.IsNullOrWhiteSpace(output))
            {
                Log("[stdout]\n" + output);
            }

            return (true, output);
        }
        catch (Exception ex)
        {
            Log("Run FAILED: " + commandWithoutAddress + " - " + ex.Message);
            // A failing command may attach its partial output under the "CommandLog" key of the
            // exception's Data. That output is logged so the log shows how far the exchange got.
            if (ex.Data["CommandLog"] is string commandLog && !string.IsNullOrWhiteSpace(commandLog))
            {
                Log("[stdout before failure]\n" + commandLog);
            }

            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Translations may hold escaped line breaks as literal backslash sequences. For example, the
    /// text a\nb, with a real backslash, becomes "a", a newline, then "b". The longer \r\n sequence
    /// is replaced first so it is not split by the \n rule.
    /// </summary>
    private static string L(string key, string? fallback = null)
    {
        return LocalizationManager.Instance.T(key, fallback)
            .Replace("\\r\\n", "\r\n")
            .Replace("\\n", "\n")
            .Replace("\n", Environment.NewLine);
    }

    /// <summary>
    /// Overload without an inline fallback. It is picked, for example, by the write confirmation,
    /// whose second argument is a count. If the translation does not fit the arguments, the
    /// unformatted pattern is returned instead of throwing.
    /// </summary>
    private static string LF(string key, params object[] args)
    {
        string format = L(key);
        try
        {
            return string.Format(CultureInfo.CurrentUICulture, format, args);
        }
        catch
        {
            return format;
        }
    }

    /// <summary>
    /// Same as the overload above, but a missing key falls back to the given default pattern before
    /// formatting.
    /// </summary>
    private static string LF(string key, string fallback, params object[] args)
    {
        string format = L(key, fallback);
        try
        {
            return string.Format(CultureInfo.CurrentUICulture, format, args);
        }
        catch
        {
            return format;
        }
    }

    private static string DumpSourceText(bool isFullDump)
    {
        return isFullDump
            ? L("common.dump_source.full", "full EEPROM dump")
            : L("common.dump_source.coding", "coding dump");
    }

    /// <summary>
    /// Runs through Dispatcher.Invoke, so it can be called from any thread. It has three modes.
    /// With showProgress false, both bars are hidden. With a percent, a determinate bar is shown
    /// with the value clamped to 0 to 100, so 130 shows as 100. Otherwise the busy bar spins.
    /// </summary>
    private void SetStatus(string? text, int? percent = null, bool showProgress = true)
    {
        Dispatcher.Invoke(() =>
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
                return;
            }

            StatusProgress.Visibility = Visibility.Collapsed;
            BusyStatusProgress.Visibility = Visibility.Visible;
            // Turning IsIndeterminate off and on makes sure the property really changes, even if
            // the bar was already indeterminate.
            BusyStatusProgress.IsIndeterminate = false;
            BusyStatusProgress.IsIndeterminate = true;
        });
    }

    /// <summary>
    /// The flag is set at once on the calling thread, before the dispatcher updates the buttons, so
    /// guards that check _busy see it immediately.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        Dispatcher.Invoke(() =>
        {
            ReadEepromButton.IsEnabled = !busy;
            LoadDumpButton.IsEnabled = !busy;
            WriteEepromButton.IsEnabled = !busy;
            if (CheckMirrorFoldButton != null)
            {
                // The mirror-fold check button also needs a family that MirrorFoldHelper supports,
                // whatever the busy state.
                CheckMirrorFoldButton.IsEnabled = !busy && MirrorFoldHelper.IsSupportedFamily(FamilyText());
            }
        });
    }

    private async void ReadEeprom_Click(object sender, RoutedEventArgs e)
    {
        await ReadEepromAndFillUiAsync();
    }

    private async void WriteEeprom_Click(object sender, RoutedEventArgs e)
    {
        await WriteChangesAsync();
    }

    /// <summary>
    /// Loads a coding dump from a file into the shadow bytes only. The original bytes keep the last
    /// controller read, so writing afterwards sends exactly the bytes where the file differs from
    /// the controller.
    /// </summary>
    private void LoadDump_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        string family = FamilyText();
        if (!CcmCodingDumpHelper.IsSupportedFamily(family))
        {
            SetStatus(L("comfort.status.family_unknown_load_cancelled", "Family unknown. Dump load cancelled."), null, false);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "BIN dump (*.bin)|*.bin|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            Title = L("common.load_dump", "Load dump"),
        };
        if (Directory.Exists(_logsDir))
        {
            dialog.InitialDirectory = _logsDir;
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The third argument is false, as in the controller read path.
            CcmCodingDump dump = CcmCodingDumpHelper.LoadFromFile(dialog.FileName, family, false);
            ApplyLoadedDumpToShadow(dump);
            // Mirror-fold statuses described the controller. They are dropped so the UI does not
            // mix them with file contents.
            _mirrorFoldDriverStatus = null;
            _mirrorFoldPassengerStatus = null;
            RefreshMirrorFoldUi();
            _lastDumpPath = dialog.FileName;

            Log($"Coding dump loaded: {dialog.FileName}; family={dump.Family}; bytes={dump.Bytes.Count}; fullDump={dump.IsFullDump}");
            foreach (string warning in dump.Warnings)
            {
                Log("[WARN] " + warning);
            }

            SetStatus(LF("comfort.status.dump_loaded", "Loaded {0}: {1}", DumpSourceText(dump.IsFullDump), Path.GetFileName(dialog.FileName)), null, false);
        }
        catch (Exception ex)
        {
            Log("Load dump error: " + ex);
            SetStatus(LF("comfort.status.load_dump_error", "Load dump error: {0}", ex.Message), null, false);
            ThemedMessageBox.Show(this, ex.Message, L("common.load_dump", "Load dump"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private string FamilyText()
    {
        return CcmFamilies.ToCode(_family);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void FaultCodesButton_Click(object sender, RoutedEventArgs e)
    {
        new ComfortFaultCodesWindow(_session) { Owner = this }.ShowDialog();
    }

    private void MeasuringGroupsButton_Click(object sender, RoutedEventArgs e)
    {
        new ComfortMeasuringGroupsWindow(_session) { Owner = this }.Show();
    }

    private void AdaptationButton_Click(object sender, RoutedEventArgs e)
    {
        new ComfortAdaptationWindow(_session) { Owner = this }.Show();
    }

    private void AssignKeyButton_Click(object sender, RoutedEventArgs e)
    {
        ThemedMessageBox.Show(
            this,
            L("comfort.assignkey.not_implemented", "Coming soon."),
            L("comfort.quickactions.assignkey", "Assign key"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async void ApplyChanges_Click(object sender, RoutedEventArgs e)
    {
        await WriteChangesAsync();
    }

    private async void CheckMirrorFold_Click(object sender, RoutedEventArgs e)
    {
        await CheckMirrorFoldAsync();
    }

    /// <summary>
    /// Checkbox tags carry a byte index, a bit number and an optional inversion, for example the
    /// tag "B3:3:inv" used by the remote comfort-close checkbox. For an inverted tag, checking the
    /// box writes 0 to the bit. Only the shadow byte changes; nothing reaches the controller until
    /// a write.
    /// </summary>
    private void CodingCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_uiUpdating)
        {
            return;
        }

        if (sender is not CheckBox checkBox)
        {
            return;
        }

        if (checkBox.Tag is not string tag || string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        bool isChecked = checkBox.IsChecked.GetValueOrDefault();
        CodingBitRef bitRef = default;
        if (!CodingBitTags.TryParse(tag, out bitRef))
        {
            return;
        }

        var (byteIndex, bit, inverted) = bitRef;
        if (!IsByteSupported(byteIndex))
        {
            Log($"[SKIP] {GetContentText(checkBox)} -> tag={tag} not supported for family={FamilyText()}");
            return;
        }

        bool physicalValue = inverted ? !isChecked : isChecked;
        byte oldByte = GetShadowByte(byteIndex);
        byte newByte = CodingBitTags.SetBit(oldByte, bit, physicalValue);
        SetShadowByte(byteIndex, newByte);
        LogChange(GetContentText(checkBox), $"Byte{byteIndex} bit{bit} {(inverted ? "(inverted)" : "")} -> {(physicalValue ? 1 : 0)}", byteIndex, oldByte, newByte);

        // The remote comfort-close checkbox is derived from coding byte 3, so it is re-evaluated
        // after every edit to that byte.
        if (byteIndex == 3)
        {
            RefreshFobComfortCloseUi();
        }
    }

    /// <summary>
    /// An unsupported family yields a length of 0, which ReadEepromAndFillUiAsync reports as an
    /// undefined range.
    /// </summary>
    private (int Start, int Length) GetDumpRange()
    {
        string family = FamilyText();
        if (!CcmCodingDumpHelper.IsSupportedFamily(family))
        {
            return (0, 0);
        }

        return (CcmCodingDumpHelper.GetCodingDumpStart(family), CcmCodingDumpHelper.GetCodingDumpLength(family));
    }

    /// <summary>
    /// Reads the coding range into a timestamped file in the logs folder, then loads it through
    /// CcmCodingDumpHelper and fills both byte maps and every control. Progress runs from 5% during
    /// parsing to 85% after the last byte, then shows 100%. For families that support comfort
    /// closing from the remote, the door bytes are read afterwards.
    /// </summary>
    private async Task ReadEepromAndFillUiAsync()
    {
        if (_busy || _mirrorPatchBusy)
        {
            return;
        }

        if (_family == CcmFamily.Unknown)
        {
            SetStatus(L("comfort.status.family_unknown_read", "Family unknown. Reading is unavailable."), null, false);
            return;
        }

        ResolveConnectionSettings();
        Log($"ReadEeprom using Port={ConnectionSettings.Port}, Baud={ConnectionSettings.Baud}, Addr={ControllerAddress}");

        (int start, int length) = GetDumpRange();
        if (length <= 0)
        {
            SetStatus(L("comfort.status.range_missing", "EEPROM range not defined."), null, false);
            return;
        }

        SetBusy(true);
        try
        {
            SetStatus(L("comfort.status.reading_dump", "Reading EEPROM dump..."), null, true);
            _mirrorFoldDriverStatus = null;
            _mirrorFoldPassengerStatus = null;
            RefreshMirrorFoldUi();

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // For example, with start 100 and length 10, the file name is ccm_, then the
            // lower-case family code, then _dump_100_10_, then the timestamp and .bin.
            string dumpFile = $"ccm_{FamilyText().ToLowerInvariant()}_dump_{start}_{length}_{stamp}.bin";
            string dumpPath = Path.Combine(_logsDir, dumpFile);
            _lastDumpPath = dumpPath;

            if (!(await RunKw1281Async($"DumpEeprom {start} {length} \"{dumpPath}\"")).Success)
            {
                SetStatus(L("comfort.status.read_exit_error", "DumpEeprom failed."), null, false);
                return;
            }

            if (!File.Exists(dumpPath))
            {
                SetStatus(L("comfort.status.dump_file_missing", "Dump file not created."), null, false);
                return;
            }

            CcmCodingDump dump = CcmCodingDumpHelper.LoadFromFile(dumpPath, FamilyText(), false);
            foreach (string warning in dump.Warnings)
            {
                Log("[WARN] " + warning);
            }

            SetStatus(L("comfort.status.parsing_dump", "Parsing EEPROM..."), 5, true);
            await ParseAndApplyDumpProgressiveAsync(dump);
            SetStatus(LF("comfort.status.eeprom_loaded", "EEPROM loaded. Dump: {0}", dumpFile), 100, true);

            if (FobComfortClose1J0.IsSupported(_family))
            {
                await ReadFobComfortCloseDoorsAsync();
            }
        }
        catch (Exception ex)
        {
            Log("ReadEeprom error: " + ex);
            SetStatus(LF("comfort.status.read_error", "Read EEPROM error: {0}", ex.Message), null, false);
        }
        finally
        {
            SetBusy(false);
            RefreshMirrorFoldUi();
            if (MainTabs.SelectedItem == MirrorsTab)
            {
                _ = EnsureMirrorPatchProbedAsync();
            }
        }
    }

    /// <summary>
    /// Both maps are rebuilt from the dump for indices 0 to GetMaxByteIndex. Dump bytes beyond that
    /// range are ignored. For example, with a maximum index of 6, byte 0 shows 5 + 80·1/7 = 16% and
    /// byte 6 shows 85%.
    /// </summary>
    private async Task ParseAndApplyDumpProgressiveAsync(CcmCodingDump dump)
    {
        _codingMismatches = dump.Mismatches;
        _shadowCodingBytes.Clear();
        _originalCodingBytes.Clear();

        int maxByte = GetMaxByteIndex();
        _uiUpdating = true;
        try
        {
            for (int byteIndex = 0; byteIndex <= maxByte; byteIndex++)
            {
                if (dump.Bytes.TryGetValue(byteIndex, out byte value))
                {
                    _shadowCodingBytes[byteIndex] = value;
                    _originalCodingBytes[byteIndex] = value;
                }
                else
                {
                    _shadowCodingBytes.Remove(byteIndex);
                    _originalCodingBytes.Remove(byteIndex);
                }

                SetStatus(
                    LF("comfort.status.parsing_byte", "Parsing Byte{0}...", byteIndex),
                    5 + (int)(80d * (byteIndex + 1) / (maxByte + 1)),
                    true);
                ApplyShadowToUiForByte(byteIndex);
                // Yields after each byte so the dispatcher can render the progress and the updated
                // controls.
                await Task.Yield();
            }
        }
        finally
        {
            _uiUpdating = false;
        }
    }

    // A loaded dump only changes the shadow: the original bytes stay those last read from the controller.
    private void ApplyLoadedDumpToShadow(CcmCodingDump dump)
    {
        _codingMismatches = dump.Mismatches;
        _uiUpdating = true;
        try
        {
            foreach (KeyValuePair<int, byte> pair in dump.Bytes)
            {
                // Only bytes present in the file replace shadow values; the others keep their
                // current value. Indices beyond the family's range are copied but never shown.
                _shadowCodingBytes[pair.Key] = pair.Value;
            }

            for (int byteIndex = 0; byteIndex <= GetMaxByteIndex(); byteIndex++)
            {
                ApplyShadowToUiForByte(byteIndex);
            }
        }
        finally
        {
            _uiUpdating = false;
        }
    }

    /// <summary>
    /// Sets every checkbox and combo box bound to this byte from its shadow value. A combo box
    /// shows index 1 when the bit is set and 0 when it is clear. The whole logical tree is searched
    /// on each call. Callers hold _uiUpdating, so the change handlers do not record these
    /// assignments as edits.
    /// </summary>
    private void ApplyShadowToUiForByte(int byteIndex)
    {
        CodingBitRef bitRef = default;
        foreach (CheckBox checkBox in FindLogicalChildren<CheckBox>(this))
        {
            if (checkBox.Tag is string tag && CodingBitTags.TryParse(tag, out bitRef) && bitRef.ByteIndex == byteIndex)
            {
                bool value = CodingBitTags.GetBit(GetShadowByte(bitRef.ByteIndex), bitRef.Bit);
                checkBox.IsChecked = bitRef.Inverted ? !value : value;
            }
        }

        foreach (ComboBox comboBox in FindLogicalChildren<ComboBox>(this))
        {
            if (comboBox.Tag is string tag)
            {
                CodingComboBit? combo = CodingBitTags.FindCombo(tag);
                if (combo != null && combo.ByteIndex == byteIndex)
                {
                    comboBox.SelectedIndex = CodingBitTags.GetBit(GetShadowByte(combo.ByteIndex), combo.Bit) ? 1 : 0;
                }
            }
        }
    }

    /// <summary>
    /// CodingWritePlanner compares the shadow and original bytes and refuses to plan when the
    /// coding copies have no majority. Coding changes and planned door changes are confirmed
    /// together in one dialog. Coding cells are written first, then the door bytes.
    /// </summary>
    private async Task WriteChangesAsync()
    {
        if (_busy || _mirrorPatchBusy)
        {
            return;
        }

        if (_family == CcmFamily.Unknown)
        {
            SetStatus(L("comfort.status.family_unknown_write_cancelled", "Family unknown. Write cancelled."), null, false);
            return;
        }

        ResolveConnectionSettings();
        Log($"WriteChanges using Port={ConnectionSettings.Port}, Baud={ConnectionSettings.Baud}, Addr={ControllerAddress}");

        CodingWritePlan plan = CodingWritePlanner.Plan(FamilyText(), _shadowCodingBytes, _originalCodingBytes, GetMaxByteIndex(), _codingMismatches);
        if (plan.IsBlocked)
        {
            Log("Write blocked, no majority among coding copies:\n" + CodingWritePlanner.DescribeBlockers(plan));
            await ShowCopyMismatchAsync(plan);
            return;
        }

        IReadOnlyList<FobComfortClose1J0.DoorChange> doorChanges = PlanFobComfortCloseDoors();
        if (!plan.HasChanges && doorChanges.Count == 0)
        {
            SetStatus(L("comfort.status.no_changes", "No changes to write."), null, false);
            return;
        }

        var parts = new List<string>();
        if (plan.HasChanges)
        {
            parts.Add(LF("comfort.msg.confirmWrite.body", plan.Changes.Count, CodingWritePlanner.DescribeChanges(plan)));
        }

        if (doorChanges.Count > 0)
        {
            parts.Add(LF(
                "comfort.windows.fobComfortClose.confirm",
                "Doors (comfort closing from the remote, experimental):\n{0}\n\nWrite?",
                DescribeFobDoorChanges(doorChanges)));
        }

        if (!await ConfirmAsync(string.Join("\n\n", parts), L("comfort.msg.confirmWrite.title", "Confirm write")))
        {
            SetStatus(L("comfort.status.writeCancelled", "Write cancelled."), null, false);
            return;
        }

        // The success flag lets the follow-up read happen after SetBusy(false).
        // ReadEepromAndFillUiAsync returns at once while _busy is set. The read reloads the
        // original bytes, so the same changes are not planned again.
        bool written = false;
        SetBusy(true);
        try
        {
            SetStatus(L("comfort.status.writing", "Writing EEPROM..."), 0, true);
            if (plan.HasChanges)
            {
                await CodingWritePlanner.RunAsync(plan, WriteCodingCellAsync, async (done, total) =>
                {
                    // For example, 2 of 3 cells done shows 66%. The yield lets the status repaint
                    // between cells.
                    SetStatus(LF("comfort.status.writing_progress", "Writing EEPROM... ({0}/{1})", done, total), (int)(100d * done / total), true);
                    await Task.Yield();
                });
            }

            if (doorChanges.Count > 0)
            {
                await WriteFobComfortCloseDoorsAsync(doorChanges);
            }

            SetStatus(L("comfort.status.write_complete", "Write complete."), 100, true);
            written = true;
        }
        catch (Exception ex)
        {
            Log("Write error: " + ex);
            SetStatus(LF("comfort.status.write_error", "Write error: {0}", ex.Message), null, false);
        }
        finally
        {
            SetBusy(false);
        }

        if (written)
        {
            await ReadEepromAndFillUiAsync();
        }
    }

    /// <summary>
    /// Throws instead of returning false when a cell write fails, so the failure ends in the catch
    /// of WriteChangesAsync.
    /// </summary>
    private async Task<bool> WriteCodingCellAsync(int address, byte value)
    {
        (bool success, string output) = await RunKw1281Async($"WriteEeprom {address} {value}");
        Log($"Coding WriteEeprom addr={address} val=0x{value:X2} success={success}");
        if (!success)
        {
            throw new Exception($"WriteEeprom failed at addr {address}: {output}");
        }

        return true;
    }

    private void CodingComboBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_uiUpdating)
        {
            return;
        }

        if (sender is not ComboBox comboBox)
        {
            return;
        }

        if (comboBox.Tag is not string tag || string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        if (comboBox.SelectedIndex < 0)
        {
            return;
        }

        // Selection events raised while the XAML is still being initialized arrive before the
        // window is loaded. They are ignored.
        if (!IsLoaded)
        {
            return;
        }

        CodingComboBit? combo = CodingBitTags.FindCombo(tag);
        if (combo == null)
        {
            return;
        }

        string selectedText = (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? $"Index {comboBox.SelectedIndex}";
        // The parameter name for the log comes from the first TextBlock in the nearest parent
        // panel, or from the combo definition's fallback label.
        string parameter = GetNearestLabelText(comboBox) ?? combo.FallbackLabel;
        ApplyComboSingleBit(parameter, selectedText, combo.ByteIndex, combo.Bit, comboBox.SelectedIndex == 1);
    }

    /// <summary>
    /// Index 1 in a combo box sets the bit and index 0 clears it. This is the reverse of the
    /// mapping used in ApplyShadowToUiForByte.
    /// </summary>
    private void ApplyComboSingleBit(string parameter, string selectedText, int byteIndex, int bit, bool physicalValue)
    {
        if (!IsByteSupported(byteIndex))
        {
            Log($"[SKIP] {parameter}: tag Byte{byteIndex} not supported for family={FamilyText()}");
            return;
        }

        byte oldByte = GetShadowByte(byteIndex);
        byte newByte = CodingBitTags.SetBit(oldByte, bit, physicalValue);
        SetShadowByte(byteIndex, newByte);
        LogChange(parameter, $"Selected: {selectedText} -> Byte{byteIndex} bit{bit}={(physicalValue ? 1 : 0)}", byteIndex, oldByte, newByte);
    }

    /// <summary>
    /// Reads one byte from each door module that may be present, at the address FobComfortClose1J0
    /// gives for that door. A door that fails is logged and skipped, so the remaining doors are
    /// still read. Any earlier user request is dropped, because the state is now taken from fresh
    /// bytes.
    /// </summary>
    private async Task ReadFobComfortCloseDoorsAsync()
    {
        _fobDoorBytes.Clear();
        _fobDoorsTarget = null;

        foreach (CcmCodingUnit door in CcmCodingUnits.Doors)
        {
            if (!CcmDoorModules.MayBePresent(DoorModules, door))
            {
                Log("FobComfortClose door " + CcmCodingUnits.DiagnosticAddress(door) + ": not installed (comfort module identification), skipped");
                continue;
            }

            int address = FobComfortClose1J0.DoorAddress(door);
            try
            {
                byte[] bytes = await DumpEepromRangeAsync(address, 1, "fob_door_" + CcmCodingUnits.DiagnosticAddress(door));
                // A read that returns anything other than exactly one byte leaves the door without
                // an entry.
                if (bytes.Length == 1)
                {
                    _fobDoorBytes[door] = bytes[0];
                }

                Log($"FobComfortClose door {CcmCodingUnits.DiagnosticAddress(door)} 0x{address:X4} = " + (bytes.Length == 1 ? $"0x{bytes[0]:X2}" : "no data"));
            }
            catch (Exception ex)
            {
                Log($"FobComfortClose door {CcmCodingUnits.DiagnosticAddress(door)} 0x{address:X4}: no answer ({ex.Message})");
            }
        }

        RefreshFobComfortCloseUi();
    }

    /// <summary>
    /// The checkbox shows the user's pending request if there is one. Otherwise it shows the state
    /// evaluated from shadow coding byte 3 and the door bytes, and an unknown state shows as
    /// unchecked. The previous _uiUpdating value is restored rather than cleared, so a caller that
    /// was already suppressing events keeps that suppression.
    /// </summary>
    private void RefreshFobComfortCloseUi()
    {
        bool supported = FobComfortClose1J0.IsSupported(_family);
        FobComfortClosePanel.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        if (!supported)
        {
            return;
        }

        byte? controllerByte = _shadowCodingBytes.TryGetValue(3, out byte value) ? value : null;
        bool? enabled = _fobDoorsTarget ?? FobComfortClose1J0.Evaluate(controllerByte, _fobDoorBytes);

        bool wasUpdating = _uiUpdating;
        _uiUpdating = true;
        try
        {
            FobComfortCloseCheckBox.IsChecked = enabled.GetValueOrDefault();
        }
        finally
        {
            _uiUpdating = wasUpdating;
        }
    }

    /// <summary>
    /// Records the requested state for the door writes. It then sets the controller checkbox tagged
    /// "B3:3:inv", whose own change handler updates shadow byte 3 and logs it exactly as a manual
    /// click would. Door bytes are only planned here; they are written by WriteChangesAsync.
    /// </summary>
    private void FobComfortCloseCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_uiUpdating)
        {
            return;
        }

        bool target = FobComfortCloseCheckBox.IsChecked.GetValueOrDefault();
        _fobDoorsTarget = target;
        Log("FobComfortClose -> " + (target ? "on" : "off") + " (controller Byte3 bit3 + door bit2, experimental)");

        CheckBox? controllerBit = FindLogicalChildren<CheckBox>(this).FirstOrDefault(cb => cb.Tag is string tag && tag == "B3:3:inv");
        if (controllerBit != null)
        {
            controllerBit.IsChecked = target;
        }

        RefreshFobComfortCloseUi();
    }

    /// <summary>
    /// Returns no changes when the family lacks the feature or the user has not changed the
    /// checkbox since the last door read.
    /// </summary>
    private IReadOnlyList<FobComfortClose1J0.DoorChange> PlanFobComfortCloseDoors()
    {
        if (!FobComfortClose1J0.IsSupported(_family) || _fobDoorsTarget is not bool target)
        {
            return Array.Empty<FobComfortClose1J0.DoorChange>();
        }

        return FobComfortClose1J0.PlanDoors(_fobDoorBytes, target);
    }

    /// <summary>
    /// One line per door: its translated name, the address in hex and decimal (for example 0x01F4
    /// (500)), and the old and new byte in hex.
    /// </summary>
    private string DescribeFobDoorChanges(IReadOnlyList<FobComfortClose1J0.DoorChange> changes)
    {
        return string.Join("\n", changes.Select(change =>
            $"{L(CcmCodingUnits.NameKey(change.Door), CcmCodingUnits.DiagnosticAddress(change.Door))}: "
            + $"0x{change.Address:X4} ({change.Address})  {change.Old:X2} → {change.New:X2}"));
    }

    // A door write without confirmation is still verified by reading the byte back.
    private async Task WriteFobComfortCloseDoorsAsync(IReadOnlyList<FobComfortClose1J0.DoorChange> changes)
    {
        foreach (FobComfortClose1J0.DoorChange change in changes)
        {
            (bool success, string output) = await RunKw1281Async($"WriteEeprom {change.Address} {change.New}");
            Log($"FobComfortClose WriteEeprom addr=0x{change.Address:X4} val=0x{change.New:X2} success={success}");
            if (!success)
            {
                Log($"FobComfortClose: no confirmation for 0x{change.Address:X4} ({output.Trim()}); verifying by read.");
                await Task.Delay(3000);
            }

            byte[] readBack;
            try
            {
                readBack = await DumpEepromRangeAsync(change.Address, 1, "fob_door_verify");
            }
            catch (Exception ex) when (!success)
            {
                throw new Exception($"WriteEeprom failed at addr {change.Address}: {output}; verify: {ex.Message}");
            }

            if (!success)
            {
                // The value 0 stands in for "nothing read" only in this log line. The check below
                // uses the real length.
                int readValue = readBack.Length == 1 ? readBack[0] : 0;
                Log($"FobComfortClose 0x{change.Address:X4}: read back 0x{readValue:X2}, "
                    + (readBack.Length == 1 && readBack[0] == change.New ? "write took effect." : "write did not take effect."));
            }

            // The read-back check applies to confirmed writes too. Any mismatch aborts the
            // remaining doors and leaves _fobDoorsTarget set.
            if (readBack.Length != 1 || readBack[0] != change.New)
            {
                throw new Exception(
                    $"Verify failed at 0x{change.Address:X4}: expected 0x{change.New:X2}, "
                    + $"read {(readBack.Length == 1 ? $"0x{readBack[0]:X2}" : "nothing")}");
            }
        }

        // The request is cleared only after every door has been verified.
        _fobDoorsTarget = null;
    }

    private byte GetShadowByte(int byteIndex)
    {
        return _shadowCodingBytes.TryGetValue(byteIndex, out byte value) ? value : (byte)0;
    }

    private void SetShadowByte(int byteIndex, byte value)
    {
        _shadowCodingBytes[byteIndex] = value;
    }

    /// <summary>
    /// Highest coding byte index for the family. A capacity of 10 gives 9, and a capacity of zero
    /// or less falls back to 6, which means bytes 0 to 6.
    /// </summary>
    private int GetMaxByteIndex()
    {
        int capacity = CcmCodingDumpHelper.GetCodingByteCapacity(FamilyText());
        return capacity <= 0 ? 6 : capacity - 1;
    }

    /// <summary>
    /// SelectionChanged is a bubbling routed event, so combo box selections inside the tabs also
    /// reach this handler. The _uiUpdating guard keeps the refresh below from re-entering itself.
    /// Each tab change pushes the shadow bytes into all controls again.
    /// </summary>
    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_uiUpdating)
        {
            return;
        }

        if (!IsLoaded)
        {
            return;
        }

        _uiUpdating = true;
        try
        {
            int maxByte = GetMaxByteIndex();
            for (int byteIndex = 0; byteIndex <= maxByte; byteIndex++)
            {
                ApplyShadowToUiForByte(byteIndex);
            }
        }
        finally
        {
            _uiUpdating = false;
        }

        RefreshMirrorFoldUi();
        if (MainTabs.SelectedItem == MirrorsTab)
        {
            _ = EnsureMirrorPatchProbedAsync();
        }
    }

    /// <summary>
    /// Depth-first walk of the logical tree, yielding each match before its descendants. Children
    /// that are not DependencyObjects, such as plain string content, are skipped together with
    /// anything beneath them.
    /// </summary>
    private static IEnumerable<T> FindLogicalChildren<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject dependencyChild)
            {
                continue;
            }

            if (dependencyChild is T typed)
            {
                yield return typed;
            }

            foreach (T descendant in FindLogicalChildren<T>(dependencyChild))
            {
                yield return descendant;
            }
        }
    }

    private bool IsByteSupported(int byteIndex)
    {
        return byteIndex >= 0 && byteIndex <= GetMaxByteIndex();
    }

    /// <summary>
    /// The addresses are used only for the change log, which lists where a byte's coding copies
    /// would be written.
    /// </summary>
    private int[] GetCodingAddresses(int byteIndex)
    {
        string family = FamilyText();
        if (!CcmCodingDumpHelper.IsSupportedFamily(family))
        {
            return Array.Empty<int>();
        }

        return CcmCodingDumpHelper.GetCodingAddresses(family, byteIndex);
    }

    /// <summary>
    /// Elements whose tag starts with "B" followed by a byte index beyond the family's maximum are
    /// collapsed. With a maximum of 6, a tag such as "B12:0" is hidden. The WriteEeprom button is
    /// visible only in debug mode.
    /// </summary>
    private void ApplyFamilyUiRules()
    {
        WriteEepromButton.Visibility = IsDebugMode ? Visibility.Visible : Visibility.Collapsed;
        if (!IsDebugMode)
        {
            Log("WriteEeprom button hidden (debug mode is off).");
        }

        int maxByte = GetMaxByteIndex();
        foreach (FrameworkElement element in FindLogicalChildren<FrameworkElement>(this))
        {
            if (element.Tag is string tag
                && tag.StartsWith("B", StringComparison.OrdinalIgnoreCase)
                && TryExtractByteIndex(tag, out int byteIndex)
                && byteIndex > maxByte)
            {
                element.Visibility = Visibility.Collapsed;
                Log($"[HIDE] tag={tag} hidden for family={FamilyText()} (byte {byteIndex} > max {maxByte})");
            }
        }

        RefreshFobComfortCloseUi();
    }

    /// <summary>
    /// The digits after the B must end at a word boundary. "B3:3:inv" yields 3, while "B12x" does
    /// not match at all.
    /// </summary>
    private static bool TryExtractByteIndex(string tag, out int byteIndex)
    {
        byteIndex = 0;
        Match match = Regex.Match(tag, "^B(?<b>\\d+)\\b", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        return int.TryParse(match.Groups["b"].Value, out byteIndex);
    }

    private void LogChange(string parameter, string details, int byteIndex, byte oldByte, byte newByte)
    {
        // Each address is padded to five digits; for example, 42 is logged as 00042.
        string addresses = string.Join(", ", GetCodingAddresses(byteIndex).Select(address => address.ToString("00000", CultureInfo.InvariantCulture)));
        Log($"{parameter}: {details}; value 0x{oldByte:X2} -> 0x{newByte:X2}; write -> [{addresses}]");
    }

    /// <summary>
    /// Exceptions from the log subscribers are swallowed, so logging can never break an operation.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            LogRequested?.Invoke(message);
        }
        catch
        {
        }
    }

    private static string GetContentText(CheckBox cb)
    {
        return cb.Content?.ToString() ?? "(checkbox)";
    }

    /// <summary>
    /// Walks up the Parent chain and returns the text of the first TextBlock found directly inside
    /// a Panel. The walk ends at the first parent that is not a FrameworkElement. It returns null
    /// when no label is found or an exception occurs.
    /// </summary>
    private static string? GetNearestLabelText(FrameworkElement element)
    {
        try
        {
            for (DependencyObject? current = element.Parent; current != null; current = (current as FrameworkElement)?.Parent)
            {
                if (current is Panel panel)
                {
                    TextBlock? label = panel.Children.OfType<TextBlock>().FirstOrDefault();
                    if (label != null)
                    {
                        return label.Text;
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }

    // Read statuses win over the profile; without them the profile's last known state is used.
    private bool? CurrentMirrorFoldActive
    {
        get
        {
            // With at least one status read, one is always active or inactive, so the profile is
            // used only when both sides are unread. For example, driver active with passenger
            // unread gives true, while driver active with passenger inactive gives false.
            if (_mirrorFoldDriverStatus != null || _mirrorFoldPassengerStatus != null)
            {
                bool anyActive = (_mirrorFoldDriverStatus?.IsActive ?? false) | (_mirrorFoldPassengerStatus?.IsActive ?? false);
                bool anyInactive = (_mirrorFoldDriverStatus != null && !_mirrorFoldDriverStatus.IsActive)
                                   || (_mirrorFoldPassengerStatus != null && !_mirrorFoldPassengerStatus.IsActive);
                if (anyActive && !anyInactive)
                {
                    return true;
                }

                if (anyInactive)
                {
                    return false;
                }
            }

            return ActiveProfile?.MirrorFoldActivated;
        }
    }

    private void RefreshMirrorFoldUi()
    {
        // Returns quietly if the named status controls are not available.
        if (MirrorFoldFamilyText == null || MirrorFoldDriverStatusText == null || MirrorFoldPassengerStatusText == null)
        {
            return;
        }

        string family = FamilyText();
        bool supported = MirrorFoldHelper.IsSupportedFamily(family);
        MirrorFoldFamilyText.Text = supported ? family : L("comfort.other.fold_mirrors.family_unknown", "Unknown / unsupported");
        MirrorFoldDriverStatusText.Text = _mirrorFoldSkippedDoors.Contains(CcmCodingUnit.DoorFrontLeft)
            ? L("comfort.other.fold_mirrors.door_absent", "Door module not installed.")
            : FormatMirrorFoldStatus(_mirrorFoldDriverStatus);
        MirrorFoldPassengerStatusText.Text = _mirrorFoldSkippedDoors.Contains(CcmCodingUnit.DoorFrontRight)
            ? L("comfort.other.fold_mirrors.door_absent", "Door module not installed.")
            : FormatMirrorFoldStatus(_mirrorFoldPassengerStatus);

        if (CheckMirrorFoldButton != null)
        {
            CheckMirrorFoldButton.IsEnabled = !_busy & supported;
        }

        if (ToggleMirrorFoldButton != null)
        {
            bool? active = CurrentMirrorFoldActive;
            // An unknown state is shown with the activate label, but the button is disabled until
            // the state is known.
            ToggleMirrorFoldButton.Content = active.GetValueOrDefault()
                ? L("comfort.other.fold_mirrors.deactivate", "Дезактивировать")
                : L("comfort.other.fold_mirrors.activate", "Активировать");
            bool known = active.HasValue;
            ToggleMirrorFoldButton.IsEnabled = !_busy & supported & known;
            ToggleMirrorFoldButton.ToolTip = !known & supported
                ? L("comfort.other.fold_mirrors.hint_check_first", "Нажмите «Проверить» или считайте дамп в профиль, чтобы определить текущий статус.")
                : null;
        }
    }

    /// <summary>
    /// Modal and synchronous. It returns a completed task so the caller can await it like the other
    /// dialogs.
    /// </summary>
    private Task ShowCopyMismatchAsync(CodingWritePlan plan)
    {
        string message = string.Format(
            L(
                "ccm.copies_differ.body",
                "For these coding bytes all three copies in the controller differ, so there is no majority to trust and writing is blocked.\n\n{0}\n\nRead the controller again. If they still differ, the coding of this controller is already inconsistent - send the dump and the log to the developer."),
            CodingWritePlanner.DescribeBlockers(plan));
        ThemedMessageBox.Show(this, message, L("ccm.copies_differ.title", "Coding copies do not match"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return Task.CompletedTask;
    }

    private Task<bool> ConfirmAsync(string message, string title)
    {
        return Task.FromResult(ThemedMessageBox.Show(this, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
    }

    /// <summary>
    /// Throws when the write fails, so the mirror-fold run stops and the error reaches the caller's
    /// catch.
    /// </summary>
    private async Task<bool> WriteMirrorFoldCellAsync(int address, byte value)
    {
        (bool success, string output) = await RunKw1281Async($"WriteEeprom {address} {value}");
        Log($"MirrorFold WriteEeprom addr={address} val=0x{value:X2} success={success}");
        if (!success)
        {
            throw new Exception($"WriteEeprom failed at addr {address}: {output}");
        }

        return true;
    }

    private string FormatMirrorFoldStatus(MirrorFoldStatus? status)
    {
        return MirrorFoldPlanner.FormatStatus(status, ActiveProfile, IsLicensed, L);
    }

    /// <summary>
    /// Reads both mirror sides and refreshes the UI. It then stores the evaluated activation state
    /// in the active profile and, when licensed, offers to keep the original EEPROM values.
    /// </summary>
    private async Task CheckMirrorFoldAsync()
    {
        if (_busy || _mirrorPatchBusy)
        {
            return;
        }

        if (!MirrorFoldHelper.IsSupportedFamily(FamilyText()))
        {
            SetStatus(L("comfort.other.fold_mirrors.family_unsupported", "Mirror folding activation is not supported for this controller family."), null, false);
            RefreshMirrorFoldUi();
            return;
        }

        ResolveConnectionSettings();
        SetBusy(true);
        try
        {
            SetStatus(L("comfort.other.fold_mirrors.status.checking", "Checking mirror folding activation..."), null, true);
            await ReadMirrorFoldStatusesAsync();
            RefreshMirrorFoldUi();

            SetStatus(
                _mirrorFoldSkippedDoors.Count == 0
                    ? L("comfort.other.fold_mirrors.status.checked", "Mirror folding check completed.")
                    : LF(
                        "comfort.other.fold_mirrors.status.checked_door_absent",
                        "Mirror folding check completed. Not installed, skipped: {0}.",
                        string.Join(", ", _mirrorFoldSkippedDoors.Select(door => L(CcmCodingUnits.NameKey(door), CcmCodingUnits.DiagnosticAddress(door))))),
                null,
                false);

            UpdateProfileMirrorFoldActivated();
            TrySaveOriginalValuesToProfile();
        }
        catch (Exception ex)
        {
            Log("Mirror fold check error: " + ex);
            SetStatus(LF("comfort.other.fold_mirrors.status.check_error", "Mirror folding check error: {0}", ex.Message), null, false);
        }
        finally
        {
            SetBusy(false);
            RefreshMirrorFoldUi();
        }
    }

    /// <summary>
    /// Works only with a license and at least one original value collected from the statuses. An
    /// active profile is overwritten without asking. Without one, only a Yes answer leads to
    /// choosing a profile; No and Cancel both just continue.
    /// </summary>
    private void TrySaveOriginalValuesToProfile()
    {
        if (!IsLicensed)
        {
            return;
        }

        Dictionary<string, int> original = MirrorFoldPlanner.CollectOriginalValues(_mirrorFoldDriverStatus, _mirrorFoldPassengerStatus);
        if (original.Count == 0)
        {
            return;
        }

        if (ActiveProfile != null)
        {
            SaveOriginalToProfile(ActiveProfile, original);
            return;
        }

        MessageBoxResult answer = ThemedMessageBox.Show(
            this,
            L(
                "comfort.other.fold_mirrors.profile_prompt.body",
                "Inactive mirror folding detected.\nLicense is active — EEPROM original values can be saved to a car profile for later deactivation.\n\nYES — select profile\nNO — continue without saving\nCANCEL — close"),
            L("comfort.other.fold_mirrors.profile_prompt.title", "Save original values"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
        {
            PickProfileAndSaveOriginal(original);
        }
    }

    /// <summary>
    /// Replaces the profile's stored original values as a whole before saving it.
    /// </summary>
    private void SaveOriginalToProfile(CarProfile profile, Dictionary<string, int> original)
    {
        profile.MirrorFoldOriginal = original;
        ProfilesStore.Save(profile);
        Log("MirrorFold original values saved to profile: " + string.Join(", ", original.Select(kv => $"{kv.Key}=0x{kv.Value:X2}")));
        SetStatus(LF("comfort.other.fold_mirrors.original_saved", "Original values saved to profile «{0}».", profile.Name), null, false);
        RefreshMirrorFoldUi();
    }

    /// <summary>
    /// The chosen profile becomes the active one, and ActiveProfileChanged lets the owner follow
    /// that change.
    /// </summary>
    private void PickProfileAndSaveOriginal(Dictionary<string, int> original)
    {
        if (ProfilesStore.LoadAll().Count == 0)
        {
            ThemedMessageBox.Show(
                this,
                L("profiles.picker.empty", "No saved profiles. Create a profile from the main window."),
                L("profiles.picker.title", "Select profile"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        string hint = L("profiles.picker.hint", "Select a profile to save the original mirror fold EEPROM values:");
        CarProfile? profile = ProfilePickerDialog.Pick(this, hint);
        if (profile == null)
        {
            return;
        }

        ActiveProfile = profile;
        ActiveProfileChanged?.Invoke(profile);
        SaveOriginalToProfile(profile, original);
    }

    private async void ToggleMirrorFold_Click(object sender, RoutedEventArgs e)
    {
        // An unknown state counts as inactive, so this path activates. The button is disabled in
        // that state anyway.
        if (CurrentMirrorFoldActive.GetValueOrDefault())
        {
            await DeactivateMirrorFoldAsync();
        }
        else
        {
            await ActivateMirrorFoldAsync();
        }
    }

    /// <summary>
    /// An explicit value wins over the one evaluated from the statuses. Nothing is saved when no
    /// profile is active, when the state is unknown, or when it is unchanged.
    /// </summary>
    private void UpdateProfileMirrorFoldActivated(bool? forceValue = null)
    {
        if (ActiveProfile == null)
        {
            return;
        }

        bool? activated = forceValue ?? MirrorFoldPlanner.EvaluateActivated(_mirrorFoldDriverStatus, _mirrorFoldPassengerStatus);
        if (!activated.HasValue)
        {
            return;
        }

        if (ActiveProfile.MirrorFoldActivated == activated)
        {
            return;
        }

        ActiveProfile.MirrorFoldActivated = activated;
        ProfilesStore.Save(ActiveProfile);
        Log($"MirrorFoldActivated → {activated} saved to profile «{ActiveProfile.Name}»");
    }

    private async Task DeactivateMirrorFoldAsync()
    {
        if (_busy || _mirrorPatchBusy)
        {
            return;
        }

        // Deactivation writes the original values stored in the active profile. The planner
        // refuses when it cannot, and its refusal reason is shown instead.
        MirrorFoldPlan plan = MirrorFoldPlanner.PlanDeactivation(ActiveProfile, FamilyText(), IsLicensed, SettingsStore.Current.MirrorPatchIgnoreCompatibility);
        if (!plan.CanRun)
        {
            SetStatus(MirrorFoldPlanner.RefusalText(plan.Refusal, L), null, false);
            return;
        }

        string message = string.Format(
            L("comfort.other.fold_mirrors.confirm_deactivate", "Deactivate mirror folding?\n\nOriginal values from profile «{0}» will be written:\n{1}"),
            ActiveProfile!.Name,
            MirrorFoldPlanner.DescribeWrites(plan));
        if (!await ConfirmAsync(message, L("comfort.other.fold_mirrors.deactivate", "Deactivate")))
        {
            SetStatus(L("comfort.status.writeCancelled", "Write cancelled."), null, false);
            return;
        }

        ResolveConnectionSettings();
        SetBusy(true);
        try
        {
            SetStatus(L("comfort.other.fold_mirrors.status.deactivating", "Deactivating mirror folding..."), null, true);
            await MirrorFoldPlanner.RunAsync(plan, WriteMirrorFoldCellAsync, async (done, total) =>
            {
                SetStatus(LF("comfort.other.fold_mirrors.status.deactivating_progress", "Deactivating mirror folding... ({0}/{1})", done, total), (int)(100d * done / total), true);
                await Task.Yield();
            });
            await ReadMirrorFoldStatusesAsync();
            // The profile flag is forced to false after the writes, whatever the read-back
            // statuses evaluate to.
            UpdateProfileMirrorFoldActivated(false);
            RefreshMirrorFoldUi();
            SetStatus(L("comfort.other.fold_mirrors.status.deactivated", "Mirror folding deactivated."), null, false);
        }
        catch (Exception ex)
        {
            Log("Mirror fold deactivation error: " + ex);
            SetStatus(LF("comfort.other.fold_mirrors.status.deactivate_error", "Deactivation error: {0}", ex.Message), null, false);
        }
        finally
        {
            SetBusy(false);
            RefreshMirrorFoldUi();
        }
    }

    private async Task ActivateMirrorFoldAsync()
    {
        if (_busy || _mirrorPatchBusy)
        {
            return;
        }

        string family = FamilyText();
        MirrorFoldPlan plan = MirrorFoldPlanner.PlanActivation(family, SettingsStore.Current.MirrorPatchIgnoreCompatibility);
        if (!plan.CanRun)
        {
            SetStatus(MirrorFoldPlanner.RefusalText(plan.Refusal, L), null, false);
            return;
        }

        string message = LF(
            "comfort.other.fold_mirrors.confirm",
            "Activate mirror folding?\n\n{0}",
            MirrorFoldPlanner.DescribeActivation(family, L, SettingsStore.Current.MirrorPatchIgnoreCompatibility));
        if (!await ConfirmAsync(message, L("comfort.other.fold_mirrors.activate", "Activate folding")))
        {
            SetStatus(L("comfort.status.writeCancelled", "Write cancelled."), null, false);
            return;
        }

        ResolveConnectionSettings();
        SetBusy(true);
        try
        {
            SetStatus(L("comfort.other.fold_mirrors.status.activating", "Activating mirror folding..."), 0, true);
            await MirrorFoldPlanner.RunAsync(plan, WriteMirrorFoldCellAsync, async (done, total) =>
            {
                SetStatus(LF("comfort.other.fold_mirrors.status.activating_progress", "Activating mirror folding... ({0}/{1})", done, total), (int)(100d * done / total), true);
                await Task.Yield();
            });
            await ReadMirrorFoldStatusesAsync();
            // As with deactivation, the profile flag is set from the action taken, not from the
            // read-back.
            UpdateProfileMirrorFoldActivated(true);
            RefreshMirrorFoldUi();
            SetStatus(L("comfort.other.fold_mirrors.status.activated", "Mirror folding activated."), null, false);
        }
        catch (Exception ex)
        {
            Log("Mirror fold activation error: " + ex);
            SetStatus(LF("comfort.other.fold_mirrors.status.activate_error", "Mirror folding activation error: {0}", ex.Message), null, false);
        }
        finally
        {
            SetBusy(false);
            RefreshMirrorFoldUi();
        }
    }

    /// <summary>
    /// Each profile's side key decides the door: "passenger" maps to the front right door, and any
    /// other key to the front left. A skipped side keeps its previous status, and the UI shows "not
    /// installed" for it instead. A failed dump throws and stops the remaining sides.
    /// </summary>
    private async Task ReadMirrorFoldStatusesAsync()
    {
        _mirrorFoldSkippedDoors.Clear();
        foreach (MirrorFoldProfile profile in MirrorFoldHelper.GetProfiles(FamilyText()))
        {
            CcmCodingUnit door = profile.SideKey == "passenger" ? CcmCodingUnit.DoorFrontRight : CcmCodingUnit.DoorFrontLeft;
            if (!CcmDoorModules.MayBePresent(DoorModules, door))
            {
                _mirrorFoldSkippedDoors.Add(door);
                Log($"Mirror fold check {profile.SideKey}: door module {CcmCodingUnits.DiagnosticAddress(door)} is not installed (comfort module identification), skipped.");
                continue;
            }

            (int start, int length) = MirrorFoldHelper.GetReadSpan(profile);
            byte[] bytes = await DumpEepromRangeAsync(start, length, "mirror_fold_check_" + profile.SideKey);
            MirrorFoldStatus status = MirrorFoldHelper.Evaluate(profile, start, bytes);

            if (profile.SideKey == "driver")
            {
                _mirrorFoldDriverStatus = status;
            }
            else if (profile.SideKey == "passenger")
            {
                _mirrorFoldPassengerStatus = status;
            }

            Log($"Mirror fold check {profile.SideKey}: {status.ValuesSummary}; target=0x{profile.TargetValue:X2}; active={status.IsActive}");
        }
    }

    private async Task<byte[]> DumpEepromRangeAsync(int start, int length, string tag)
    {
        // Milliseconds in the stamp keep reads made in the same second from overwriting each
        // other's files.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        string fileName = $"{tag}_{FamilyText().ToLowerInvariant()}_{start}_{length}_{stamp}.bin";
        string dumpPath = Path.Combine(_logsDir, fileName);

        bool success = (await RunKw1281Async($"DumpEeprom {start} {length} \"{dumpPath}\"")).Success;
        // The path is recorded before success is checked, so it also points to a failed attempt.
        _lastDumpPath = dumpPath;
        if (!success)
        {
            throw new Exception($"DumpEeprom failed at {start}+{length}");
        }

        if (!File.Exists(dumpPath))
        {
            throw new FileNotFoundException("Mirror fold dump file not created.", dumpPath);
        }

        // The returned array may be shorter than requested. Callers check the length they need.
        return await File.ReadAllBytesAsync(dumpPath, CancellationToken.None);
    }
}
