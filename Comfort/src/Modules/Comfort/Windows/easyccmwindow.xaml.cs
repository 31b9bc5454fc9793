/*
 * Edits the coding bytes of a comfort module and, where a layout is known, its door modules, over
 * a KW1281 session. Each unit's read bytes, edited bytes, flags and copy mismatches live in a
 * per-unit state held by EasyCcmUnitsPresenter. SwitchToUnit takes that state into the window
 * fields that rendering, bit editing and writing work on. Reads dump the unit's layout range to a
 * file and interpret it, and loaded dump files fill only the edited bytes. Apply plans writes
 * against the read bytes and mismatches, asks for confirmation, writes each address, then rereads
 * the unit. The _isBusy flag keeps bus work from overlapping, so a reread must start only after it
 * is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Kw1281;
using Comfort.UI;
using Microsoft.Win32;

namespace Comfort.Modules.Comfort.Windows;

public partial class EasyCcmWindow
{
    /// <summary>
    /// Raised for every log line the window produces; with no subscriber the messages are dropped.
    /// </summary>
    public event Action<string> LogRequested;

    #region Dependencies

    /// <summary>
    /// Controller family parsed from the constructor text; it picks the per-unit layouts, and its
    /// code string is passed along when a comfort dump is loaded.
    /// </summary>
    private readonly CcmFamily _family;

    /// <summary>Letter suffix of the controller part number, selects the revision's own comfort coding layout.</summary>
    private readonly string _revisionSuffix;

    private readonly bool _debugMode;
    private readonly string _forcedFamilyOverride;
    private readonly string _logsDir;
    private readonly bool _autoReadEeprom;
    private readonly string _port;
    private readonly int _baud;
    /// <summary>
    /// Bus commands take the address from this field, so setting ControllerAddress after
    /// construction does not change where commands go.
    /// </summary>
    private readonly int _controllerAddress;

    /// <summary>
    /// KWP session the main window keeps open; the edit window borrows it instead of opening its own.
    /// </summary>
    private readonly Kw1281Session _sharedSession;

    #endregion

    #region Units state

    private readonly EasyCcmUnitsPresenter _units;

    /// <summary>
    /// Value arrays run parallel to _hasReadBytes and _hasEditedBytes; a byte value counts only
    /// where its flag is true, and it is rendered as [--] otherwise.
    /// </summary>
    private byte[] _readBytes = Array.Empty<byte>();
    private byte[] _editedBytes = Array.Empty<byte>();

    /// <summary>Copy positions that all three stored copies disagree on.</summary>
    private IReadOnlyList<CcmCodingCopyMismatch> _codingMismatches = Array.Empty<CcmCodingCopyMismatch>();
    private bool[] _hasReadBytes = Array.Empty<bool>();
    private bool[] _hasEditedBytes = Array.Empty<bool>();

    /// <summary>
    /// Set while a read or a write uses the bus; click handlers, dump loading, Apply and
    /// ReadUnitsAsync all return early while it is set.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Number of coding bytes the current unit has; the control arrays hold ten slots, and slots at
    /// or above this count are collapsed.
    /// </summary>
    private int _byteCount = 8;
    private int _selectedByteIndex;
    private int _selectedBitIndex;

    /// <summary>
    /// Index-aligned with the byte position: element i of every chip and text-block array belongs
    /// to coding byte i.
    /// </summary>
    private TextBlock[] _readByteBlocks = Array.Empty<TextBlock>();
    private TextBlock[] _editedByteBlocks = Array.Empty<TextBlock>();

    private Border[] _readChips = Array.Empty<Border>();
    private Border[] _editedChips = Array.Empty<Border>();
    private Border[] _editedIndexChips = Array.Empty<Border>();
    /// <summary>
    /// Set while RenderBitsForSelectedByte sets the checkboxes, so the Checked and Unchecked
    /// handlers do not write those changes back into the edited byte.
    /// </summary>
    private bool _syncBits;

    private int ByteCount => _byteCount;

    /// <summary>Unit whose coding is edited and written.</summary>
    private CcmCodingUnit CurrentUnit => _units.Current;

    /// <summary>Coding address layout of the edited unit.</summary>
    private CcmCodingLayout? CurrentLayout => _units.CurrentLayout;

    /// <summary>Set while the unit combo is filled in code; suppresses the switch handler.</summary>
    private bool _syncUnitCombo;

    #endregion

    public string Port { get; set; } = "COM1";
    public int Baud { get; set; } = 9600;
    public int ControllerAddress { get; set; } = 46;

    /// <summary>
    /// Convenience overload: takes port and baud from ConnectionSettings and uses controller
    /// address 0x2E, which is 46 decimal, the same value as the ControllerAddress default.
    /// </summary>
    public EasyCcmWindow(
        string family,
        bool debugMode,
        string forcedFamilyOverride,
        string logsDir,
        bool autoReadEeprom,
        Kw1281Session sharedSession = null,
        string partNo = null,
        IReadOnlyList<CcmDoorModule> doorModules = null)
        : this(family, debugMode, forcedFamilyOverride, logsDir, autoReadEeprom, ConnectionSettings.Port, ConnectionSettings.Baud, 0x2E, sharedSession, partNo, doorModules)
    {
    }

    public EasyCcmWindow(
        string family,
        bool debugMode,
        string forcedFamilyOverride,
        string logsDir,
        bool autoReadEeprom,
        string port,
        int baud,
        int controllerAddress,
        Kw1281Session sharedSession = null,
        string partNo = null,
        IReadOnlyList<CcmDoorModule> doorModules = null)
    {
        // Must run first, since the control fields used below are created from the XAML here.
        InitializeComponent();

        _port = port;
        _baud = baud;
        _controllerAddress = controllerAddress;
        _sharedSession = sharedSession;
        Port = _port;
        Baud = _baud;
        ControllerAddress = _controllerAddress;

        _readByteBlocks = new[] { ReadByte0, ReadByte1, ReadByte2, ReadByte3, ReadByte4, ReadByte5, ReadByte6, ReadByte7, ReadByte8, ReadByte9 };
        _editedByteBlocks = new[] { EditedByte0, EditedByte1, EditedByte2, EditedByte3, EditedByte4, EditedByte5, EditedByte6, EditedByte7, EditedByte8, EditedByte9 };
        // Read chips are found as the parents of the read text blocks, so each read TextBlock must
        // sit directly inside a Border or the cast throws at construction.
        _readChips = new[]
        {
            (Border)ReadByte0.Parent, (Border)ReadByte1.Parent, (Border)ReadByte2.Parent, (Border)ReadByte3.Parent, (Border)ReadByte4.Parent,
            (Border)ReadByte5.Parent, (Border)ReadByte6.Parent, (Border)ReadByte7.Parent, (Border)ReadByte8.Parent, (Border)ReadByte9.Parent
        };
        _editedChips = new[]
        {
            EditedChip0, EditedChip1, EditedChip2, EditedChip3, EditedChip4,
            EditedChip5, EditedChip6, EditedChip7, EditedChip8, EditedChip9
        };

        _editedIndexChips = new[]
        {
            EditedIndexChip0, EditedIndexChip1, EditedIndexChip2, EditedIndexChip3, EditedIndexChip4,
            EditedIndexChip5, EditedIndexChip6, EditedIndexChip7, EditedIndexChip8, EditedIndexChip9
        };

        _debugMode = debugMode;
        _forcedFamilyOverride = forcedFamilyOverride;
        _autoReadEeprom = autoReadEeprom;

        // The log folder is created up front so dumps can be stored and loaded there.
        // Creation is best-effort.
        _logsDir = !string.IsNullOrWhiteSpace(logsDir)
            ? logsDir
            : Path.Combine(AppContext.BaseDirectory, "logs");
        // A failure to create the folder is ignored; LoadDump_Click then checks Directory.Exists
        // before pointing the file dialog at it.
        try
        {
            Directory.CreateDirectory(_logsDir);
        }
        catch
        {
        }

        _family = CcmFamilies.Parse(family);
        _revisionSuffix = CcmRevisions.ParseSuffix(partNo);
        // The presenter owns the per-unit states; it must be built before SwitchToUnit, which
        // reads the current state from it.
        _units = new EasyCcmUnitsPresenter(_family, _revisionSuffix, _debugMode);

        // Only the door modules found by identification are offered.
        _units.SetIdentifiedDoors(CcmDoorModules.PresentDoors(doorModules));

        // The comfort module is shown by default.
        SwitchToUnit(CcmCodingUnit.Comfort);

        Log($"EasyCcmWindow ctor, revision='{_units.RevisionText}', partNo='{partNo ?? ""}', debug={_debugMode}, override={_forcedFamilyOverride ?? "AUTO"}, logsDir='{_logsDir}', autoRead={_autoReadEeprom}");

        // A revision with its own comfort coding layout is logged with its start address, size and
        // copy stride, plus a note when that layout is not marked verified.
        var ownCoding = CcmRevisions.OwnComfortCoding(_family, _revisionSuffix);
        if (ownCoding is not null)
        {
            Log(
                $"EasyCCM: revision {_units.RevisionText} has its own comfort coding layout at 0x{ownCoding.Layout.Start:X4}, " +
                $"{ownCoding.Layout.ByteCount} bytes, copy stride {ownCoding.Layout.CopyStride}" +
                (ownCoding.IsVerified ? "." : "; not verified on a live car."));
        }
        else if (!_units.State(CcmCodingUnit.Comfort).Layout.HasValue)
        {
            Log($"EasyCCM: coding layout of the comfort module is unknown for revision {_units.RevisionText}; доступны только двери.");
        }

        // Label texts, the unit combo and the first render wait for Loaded so the visual tree and
        // localized strings are in place.
        Loaded += async (_, _) =>
        {
            BitNumbersLabelText.Text = L("easyccm.longcoding.bit_numbers", "Bit numbers");
            var editedIndexLabels = new[]
            {
                EditedIndex0, EditedIndex1, EditedIndex2, EditedIndex3, EditedIndex4,
                EditedIndex5, EditedIndex6, EditedIndex7, EditedIndex8, EditedIndex9
            };
            // Fills the index labels as "Byte 0" to "Byte 9" with the default format; all ten are
            // set even when fewer bytes are shown.
            var byteIndexFormat = L("easyccm.longcoding.byte_n", "Byte {0}");
            for (var i = 0; i < editedIndexLabels.Length; i++)
            {
                editedIndexLabels[i].Text = string.Format(byteIndexFormat, i);
            }

            RebuildUnitCombo();
            ApplyByteChipVisibility();
            // On success ReadAllUnitsAsync renders the bytes itself; the catch and the else branch
            // render the cached state instead so the window never stays blank.
            if (_autoReadEeprom)
            {
                try
                {
                    await ReadAllUnitsAsync();
                }
                catch (Exception ex)
                {
                    Log("EasyCCM auto-read error: " + ex.Message);
                    RenderReadBytes();
                    RenderEditedBytes();
                    SelectByte(0);
                    SetSelectedBit(0);
                }
            }
            else
            {
                RenderReadBytes();
                RenderEditedBytes();
                SelectByte(0);
                SetSelectedBit(0);
            }
        };
    }

    /// <summary>
    /// Loads the cached page of <paramref name="unit"/> into the editable state. Does not touch the bus.
    /// </summary>
    private void SwitchToUnit(CcmCodingUnit unit)
    {
        // The presenter switches its current unit first, so CurrentState, CurrentUnit and
        // CurrentLayout all refer to the new unit in the lines that follow.
        _units.SwitchTo(unit);
        var state = _units.CurrentState;
        _readBytes = state.Read;
        _editedBytes = state.Edited;
        _hasReadBytes = state.HasRead;
        _hasEditedBytes = state.HasEdited;
        _codingMismatches = state.Mismatches;
        _byteCount = state.ByteCount;

        // Keeps the selection inside the new unit: for example a selected byte 9 with a byte count
        // of 4 becomes 3, and a byte count of 0 gives 0.
        if (_selectedByteIndex >= _byteCount)
        {
            _selectedByteIndex = Math.Max(0, _byteCount - 1);
        }
    }

    private void RebuildUnitCombo()
    {
        // The flag is set before the items change because clearing and setting SelectedItem raise
        // SelectionChanged; the finally clears it even if building the options throws.
        _syncUnitCombo = true;
        try
        {
            UnitCombo.Items.Clear();
            foreach (var option in _units.BuildOptions())
            {
                // The unit is kept in Tag, which Unit_SelectionChanged reads back; disabled
                // options stay listed but cannot be picked.
                var item = new ComboBoxItem { Content = option.Text, Tag = option.Unit, IsEnabled = option.IsEnabled };
                UnitCombo.Items.Add(item);
                if (option.IsSelected)
                {
                    UnitCombo.SelectedItem = item;
                }
            }
        }
        finally
        {
            _syncUnitCombo = false;
        }
    }

    /// <summary>
    /// Handles a unit picked by the user: shows the cached bytes at once, then reads that unit from
    /// the controller if it was never probed.
    /// </summary>
    private async void Unit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncUnitCombo)
        {
            return;
        }

        // Accepts only items whose Tag holds a CcmCodingUnit, as built by RebuildUnitCombo.
        if (UnitCombo.SelectedItem is not ComboBoxItem { Tag: CcmCodingUnit unit })
        {
            return;
        }

        // Re-selecting the same unit must not reload the window.
        if (unit == CurrentUnit)
        {
            return;
        }

        SwitchToUnit(unit);
        RenderReadBytes();
        RenderEditedBytes();
        // The selected byte index is clamped to the new byte count, and the bit index is kept so
        // the same bit stays highlighted.
        SelectByte(Math.Min(_selectedByteIndex, Math.Max(0, _byteCount - 1)));
        SetSelectedBit(_selectedBitIndex);
        Log("EasyCCM: unit switched to " + CcmCodingUnits.DiagnosticAddress(unit));

        var state = _units.CurrentState;
        // The on-demand read runs only for a unit not yet probed, with a known layout, and while
        // no other bus work is running; errors are logged and the cached view stays.
        if (!state.Probed && state.Layout.HasValue && !_isBusy)
        {
            try
            {
                await ReadUnitsAsync(new[] { unit });
            }
            catch (Exception ex)
            {
                Log("EasyCCM: on-demand read of " + CcmCodingUnits.DiagnosticAddress(unit) + " failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Loads a dump file into the edited bytes of the current unit only; the read bytes stay as
    /// they were, so differences show as changed chips and nothing is written until Apply.
    /// </summary>
    private void LoadDump_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        var familyText = FamilyText();
        // Without a layout the byte positions of the dump cannot be mapped, so the load is refused
        // before the dialog opens.
        if (!CurrentLayout.HasValue)
        {
            SetFooterStatusKey("easyccm.status.family_unknown_load_cancelled", busy: false, "Family unknown. Dump load cancelled.");
            return;
        }

        var dlg = new OpenFileDialog
        {
            Filter = "BIN dump (*.bin)|*.bin|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            Title = L("common.load_dump", "Load dump")
        };

        if (Directory.Exists(_logsDir))
        {
            dlg.InitialDirectory = _logsDir;
        }

        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            bool isFullDump;
            CcmCodingSegment segment;
            // Door units and the comfort unit use different loaders, and both report whether the
            // file was a full EEPROM dump.
            if (CcmCodingUnits.IsDoor(CurrentUnit))
            {
                // Door module coding lies outside the comfort module layout: a bare coding file
                // and a full dump are told apart, both use the segment reader with the door layout.
                segment = LoadDoorCodingFromFile(dlg.FileName, CurrentLayout.Value, out isFullDump);
                ApplyLoadedCodingToEditedBytes(segment.Bytes, segment.Mismatches);
                Log($"EasyCCM: door coding loaded: {dlg.FileName}; " +
                    $"door={CcmCodingUnits.DiagnosticAddress(CurrentUnit)}; " +
                    $"bytes={segment.Bytes.Count}; fullDump={isFullDump}");
                foreach (var warning in segment.Warnings)
                {
                    Log("[WARN] " + warning);
                }
            }
            else
            {
                // The family of this window is passed along so the dump is read against it.
                var dump = CcmCodingDumpHelper.LoadFromFile(dlg.FileName, familyText, false);
                ApplyLoadedCodingToEditedBytes(dump.Bytes, dump.Mismatches);
                isFullDump = dump.IsFullDump;
                Log($"EasyCCM: coding dump loaded: {dlg.FileName}; family={dump.Family}; bytes={dump.Bytes.Count}; fullDump={dump.IsFullDump}");
                foreach (var warning in dump.Warnings)
                {
                    Log("[WARN] " + warning);
                }
            }

            // The footer names the kind of source and only the file name, not the full path.
            var sourceText = isFullDump ? L("common.dump_source.full", "full EEPROM dump") : L("common.dump_source.coding", "coding dump");
            SetFooterStatusKey("easyccm.status.dump_loaded", busy: false, "Loaded {0}: {1}", sourceText, Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex)
        {
            Log("EasyCCM load dump error: " + ex);
            SetFooterStatusKey("easyccm.status.load_dump_error", busy: false, "Load dump error: {0}", ex.Message);
            ThemedMessageBox.Show(this, ex.Message, L("common.load_dump", "Load dump"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Plans, confirms and writes the edited coding of the current unit, then rereads it to verify
    /// the result.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        if (!CurrentLayout.HasValue)
        {
            SetFooterStatusKey("easyccm.status.layout_unknown", busy: false, "Coding addresses for this controller are unknown. Nothing was written.");
            return;
        }

        var layout = CurrentLayout.GetValueOrDefault();
        // The planner compares edited with read bytes, using both flag arrays and the copy
        // mismatches, to decide which EEPROM addresses need a write.
        var plan = CodingWritePlanner.Plan(layout, _editedBytes, _hasEditedBytes, _readBytes, _hasReadBytes, _codingMismatches);

        // A blocked plan stops before any confirmation, and the blocking bytes are both logged and
        // shown.
        if (plan.IsBlocked)
        {
            // All copies disagree: refusing is the point, the controller itself
            // no longer knows which copy holds the coding.
            Log("Write blocked, no majority among coding copies:\n" + CodingWritePlanner.DescribeBlockers(plan));
            await ShowCopyMismatchAsync(plan);
            return;
        }

        if (!plan.HasChanges)
        {
            Log("No changes to write.");
            SetFooterStatusKey("easyccm.status.no_changes", busy: false, "Нет изменений для записи.");
            return;
        }

        // The footer shows busy while the confirmation dialog is open, although _isBusy is set
        // only once the user agrees.
        SetFooterStatusKey("easyccm.status.wait_confirm", busy: true, "Ожидаю подтверждение записи…");

        // The confirmation text names the unit, with its diagnostic address as fallback, and lists
        // the planned changes.
        var dr = ThemedMessageBox.Show(
            L("easyccm.dialog.confirm_write.body", "Записать изменения в EEPROM?\n\n") +
            L(CcmCodingUnits.NameKey(CurrentUnit), CcmCodingUnits.DiagnosticAddress(CurrentUnit)) + Environment.NewLine + Environment.NewLine +
            CodingWritePlanner.DescribeChanges(plan),
            L("easyccm.dialog.confirm_write.title", "Подтверждение"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (dr != MessageBoxResult.Yes)
        {
            SetFooterStatusKey("easyccm.status.cancelled", busy: false, "Отменено пользователем.");
            return;
        }

        var written = false;
        // _isBusy is set only after confirmation so a cancelled dialog never leaves the window
        // locked.
        _isBusy = true;
        try
        {
            SetFooterStatusKey("easyccm.status.write_start", busy: true, "Записываю изменения… ({0}/{1})", 0, plan.Writes.Count);

            // Each planned address and value goes through the write callback in turn, and the
            // progress callback is told after each one.
            await CodingWritePlanner.RunAsync(
                plan,
                async (address, value) =>
                {
                    var ok = (await RunKw1281Async($"WriteEeprom {address} {value}")).Success;
                    // For addresses at 0x2000 or higher, a write reported as failed is checked by
                    // reading the byte back before it counts as failed.
                    if (!ok && address >= 0x2000)
                    {
                        ok = await DoorWriteTookEffectAsync(address, value);
                    }

                    return ok;
                },
                (done, total) =>
                {
                    // The progress callback indexes Writes with done - 1, so done counts finished
                    // writes from 1; for example done = 3 of 5 shows the third planned write.
                    SetFooterStatusKey("easyccm.status.write_item", busy: true, "Запись EEPROM: 0x{0:X} = 0x{1:X2}  ({2}/{3})", plan.Writes[done - 1].Address, plan.Writes[done - 1].Value, done, total);
                    return Task.CompletedTask;
                });

            Log("Write complete.");
            written = true;
        }
        catch (Exception ex)
        {
            Log("Write error: " + ex.Message);
            SetFooterStatusKey("easyccm.status.write_error", busy: false, "Ошибка записи: {0}", ex.Message);
        }
        finally
        {
            // Must be cleared before the reread below, because ReadUnitsAsync returns at once
            // while _isBusy is set.
            _isBusy = false;
        }

        if (written)
        {
            // Reread only after a successful write, to verify it.
            SetFooterStatusKey("easyccm.status.verify_reading", busy: true, "Перечитываю дамп для проверки…");
            // The reread sets its own footer text, which the line after it then replaces with the
            // success message.
            await ReadEepromAndFillUiAsync();
            SetFooterStatusKey("easyccm.status.write_ok", busy: false, "Готово. Изменения записаны.");
        }
    }

    #region Mapping

    /// <summary>
    /// Returns every EEPROM address that stores the given coding byte, one per stored copy, or an
    /// empty array when there is no layout or the index is out of range.
    /// </summary>
    private int[] GetCodingAddresses(int byteIndex)
    {
        CcmCodingLayout layout;
        var current = CurrentLayout;
        if (!current.HasValue || byteIndex < 0 || byteIndex >= current.Value.ByteCount)
        {
            return Array.Empty<int>();
        }

        layout = current.Value;
        return layout.AddressesOf(byteIndex);
    }

    /// <summary>
    /// Shows where the selected byte lives in EEPROM, or an unknown note when there is no layout.
    /// </summary>
    private void RenderCodingAddresses()
    {
        if (CodingAddressText is null)
        {
            return;
        }

        var addresses = GetCodingAddresses(_selectedByteIndex);
        if (addresses.Length == 0)
        {
            CodingAddressText.Text = L("easyccm.addresses.unknown", "Coding addresses: unknown");
            return;
        }

        // Addresses print as four hex digits, so an address 0x1A3 reads as 0x01A3, joined by
        // commas.
        var text = LF("easyccm.addresses.value", "Byte {0} in EEPROM: {1}", _selectedByteIndex, string.Join(", ", addresses.Select(a => $"0x{a:X4}")));
        if (CcmCodingUnits.IsDoor(CurrentUnit))
        {
            // Door units get an extra note when the localization provides one.
            var unverified = L("easyccm.desc.door.unverified", "");
            if (unverified.Length > 0)
            {
                text += Environment.NewLine + unverified;
            }
        }

        CodingAddressText.Text = text;
    }

    #endregion

    #region Kw1281 session

    /// <summary>
    /// Runs one command on the controller session and never throws: failures come back as (false,
    /// message) with the exception logged.
    /// </summary>
    private async Task<(bool Success, string StdOut)> RunKw1281Async(string commandWithoutAddress)
    {
        try
        {
            // Borrows the shared session when there is one, otherwise opens its own.
            using var lease = await ComfortSessionLease.AcquireAsync(_sharedSession, _controllerAddress, default);
            var output = await lease.Session.RunCommandAsync(commandWithoutAddress);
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
            // A failing command may carry the output gathered so far in ex.Data under CommandLog,
            // which is logged to help trace the failure.
            if (ex.Data["CommandLog"] is string log && !string.IsNullOrWhiteSpace(log))
            {
                Log("[stdout before failure]\n" + log);
            }

            return (false, ex.Message);
        }
    }

    /// <summary>
    /// A door coding write may go unconfirmed. Before it is reported as failed, the byte is read back
    /// with a dump and compared with the written value.
    /// </summary>
    private async Task<bool> DoorWriteTookEffectAsync(int address, byte value)
    {
        Log($"No confirmation for 0x{address:X4}; verifying by read.");
        // Gives the module three seconds before the read-back, instead of reading at once after
        // the unconfirmed write.
        await Task.Delay(3000);

        // A unique file name in the temp folder keeps parallel or repeated checks from reading
        // each other's files.
        var path = Path.Combine(Path.GetTempPath(), $"comfort_door_verify_{Guid.NewGuid():N}.bin");
        try
        {
            // Dumps just one byte, the written address, to the temp file.
            var dump = await RunKw1281Async($"DumpEeprom {address} 1 \"{path}\"");
            if (!dump.Success || !File.Exists(path))
            {
                return false;
            }

            var readBack = await File.ReadAllBytesAsync(path);
            // Counts as written only if exactly one byte came back and it equals the value; for
            // example a written 0x41 read back as 0x40 is a failed write.
            var ok = readBack.Length == 1 && readBack[0] == value;
            // When the file does not hold exactly one byte, 00 is logged as the read value.
            Log($"0x{address:X4} reads 0x{(readBack.Length == 1 ? readBack[0] : 0):X2}: " + (ok ? "write took effect." : "write did not take effect."));
            return ok;
        }
        finally
        {
            // The temp file is removed whatever the outcome, and an error while deleting is
            // ignored.
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    #endregion

    private void Log(string msg) => LogRequested?.Invoke(msg);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    #region UI

    /// <summary>
    /// A single click selects the byte whose index is in the element's Tag; a double click also
    /// opens the byte edit dialog.
    /// </summary>
    private void EditedByte_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        if (sender is FrameworkElement fe && fe.Tag is not null)
        {
            var idx = Convert.ToInt32(fe.Tag, CultureInfo.InvariantCulture);
            SelectByte(idx);

            if (e.ClickCount >= 2)
            {
                EditByteByDialog(idx);
            }
        }
    }

    /// <summary>
    /// An out-of-range index leaves the selection alone and only refreshes the address text, which
    /// covers the -1 that arrives when a unit has no bytes.
    /// </summary>
    private void SelectByte(int idx)
    {
        if (idx < 0 || idx >= _byteCount)
        {
            RenderCodingAddresses();
            return;
        }

        _selectedByteIndex = idx;
        HighlightSelectedChip(idx);
        RenderBitsForSelectedByte();
        ApplyDescriptionsForSelectedByte();
        RenderCodingAddresses();
        // Re-applies the selected bit so its description follows the newly selected byte.
        SetSelectedBit(_selectedBitIndex);
    }

    private void Bit_Checked(object sender, RoutedEventArgs e) => SetBitFromUi(sender, true);
    private void Bit_Unchecked(object sender, RoutedEventArgs e) => SetBitFromUi(sender, false);

    private void BitRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is not null)
        {
            var bitIndex = Convert.ToInt32(fe.Tag, CultureInfo.InvariantCulture);
            SetSelectedBit(bitIndex);
        }
    }

    /// <summary>
    /// Bit indexes outside 0 to 7 are ignored; otherwise the description of that bit of the
    /// selected byte is shown.
    /// </summary>
    private void SetSelectedBit(int bitIndex)
    {
        if (bitIndex < 0 || bitIndex > 7)
        {
            return;
        }

        _selectedBitIndex = bitIndex;
        var desc = GetBitDesc(_selectedByteIndex, _selectedBitIndex);
        if (SelectedBitDescText is not null)
        {
            SelectedBitDescText.Text = desc;
        }
    }

    /// <summary>
    /// Sets or clears one bit of the selected edited byte from a checkbox whose Tag holds the bit
    /// index.
    /// </summary>
    private void SetBitFromUi(object sender, bool value)
    {
        if (_syncBits)
        {
            return;
        }

        if (sender is FrameworkElement fe && fe.Tag is not null)
        {
            var bitIndex = Convert.ToInt32(fe.Tag, CultureInfo.InvariantCulture);
            if (bitIndex < 0 || bitIndex > 7)
            {
                return;
            }

            SetSelectedBit(bitIndex);

            // For example an edited byte 0x12 with bit 0 checked gives 0x12 | 0x01 = 0x13, and bit
            // 4 unchecked gives 0x12 & ~0x10 = 0x02.
            var mask = (byte)(1 << bitIndex);
            var val = _editedBytes[_selectedByteIndex];
            val = value ? (byte)(val | mask) : (byte)(val & ~mask);
            _editedBytes[_selectedByteIndex] = val;
            // The byte is flagged as edited even if it was never read or loaded, so it takes part
            // in the write plan and renders as a value rather than [--].
            _hasEditedBytes[_selectedByteIndex] = true;

            RenderEditedBytes();
        }
    }

    #endregion

    #region Bytes render

    /// <summary>
    /// Shows each active read byte as two hex digits in brackets, or [--] before it has been read,
    /// and collapses the slots past the byte count.
    /// </summary>
    private void RenderReadBytes()
    {
        for (var i = 0; i < _readByteBlocks.Length; i++)
        {
            var active = i < _byteCount;
            _readByteBlocks[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            _readChips[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            if (active)
            {
                // The flag and value arrays are indexed only for active slots, so they need to be
                // at least _byteCount long.
                _readByteBlocks[i].Text = _hasReadBytes[i] ? $"[{_readBytes[i]:X2}]" : "[--]";
            }
        }
    }

    private void RenderEditedBytes()
    {
        for (var i = 0; i < _editedByteBlocks.Length; i++)
        {
            var active = i < _byteCount;
            _editedByteBlocks[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            _editedChips[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            if (i < _editedIndexChips.Length)
            {
                _editedIndexChips[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            }

            if (active)
            {
                _editedByteBlocks[i].Text = _hasEditedBytes[i] ? $"[{_editedBytes[i]:X2}]" : "[--]";
            }
        }
        // Re-highlights afterwards because a changed edited byte can switch its chip between the
        // plain and changed styles.
        HighlightSelectedChip(_selectedByteIndex);
    }

    /// <summary>
    /// Sets the eight checkboxes from the selected edited byte; for example 0xA5 checks bits 0, 2,
    /// 5 and 7.
    /// </summary>
    private void RenderBitsForSelectedByte()
    {
        _syncBits = true;
        try
        {
            var v = _editedBytes[_selectedByteIndex];
            Bit0Check.IsChecked = (v & 0x01) != 0;
            Bit1Check.IsChecked = (v & 0x02) != 0;
            Bit2Check.IsChecked = (v & 0x04) != 0;
            Bit3Check.IsChecked = (v & 0x08) != 0;
            Bit4Check.IsChecked = (v & 0x10) != 0;
            Bit5Check.IsChecked = (v & 0x20) != 0;
            Bit6Check.IsChecked = (v & 0x40) != 0;
            Bit7Check.IsChecked = (v & 0x80) != 0;
        }
        finally
        {
            // Cleared in a finally so a failure while setting a checkbox cannot leave the bit
            // handlers switched off.
            _syncBits = false;
        }
    }

    private void ApplyDescriptionsForSelectedByte()
    {
        Bit0Desc.Text = GetBitDesc(_selectedByteIndex, 0);
        Bit1Desc.Text = GetBitDesc(_selectedByteIndex, 1);
        Bit2Desc.Text = GetBitDesc(_selectedByteIndex, 2);
        Bit3Desc.Text = GetBitDesc(_selectedByteIndex, 3);
        Bit4Desc.Text = GetBitDesc(_selectedByteIndex, 4);
        Bit5Desc.Text = GetBitDesc(_selectedByteIndex, 5);
        Bit6Desc.Text = GetBitDesc(_selectedByteIndex, 6);
        Bit7Desc.Text = GetBitDesc(_selectedByteIndex, 7);
    }

    /// <summary>
    /// Shows or collapses the read, edited and index chips to match the current byte count.
    /// </summary>
    private void ApplyByteChipVisibility()
    {
        for (var i = 0; i < _readChips.Length; i++)
        {
            var active = i < _byteCount;
            if (i < _readChips.Length)
            {
                _readChips[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            }

            if (i < _editedChips.Length)
            {
                _editedChips[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            }

            if (i < _editedIndexChips.Length)
            {
                _editedIndexChips[i].Visibility = active
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }
    }

    private string GetBitDesc(int byteIndex, int bitIndex)
    {
        return _units.BitDescription(byteIndex, bitIndex);
    }

    /// <summary>
    /// Collapses chips past the byte count and styles the rest according to selection and
    /// difference from the read byte.
    /// </summary>
    private void HighlightSelectedChip(int idx)
    {
        for (var i = 0; i < _editedChips.Length; i++)
        {
            if (i >= _byteCount)
            {
                _editedChips[i].Visibility = Visibility.Collapsed;
            }
            else
            {
                _editedChips[i].Visibility = Visibility.Visible;
                SetChipVisualState(_editedChips[i], i, i == idx);
            }
        }
    }

    #endregion

    /// <summary>
    /// Family code string that is passed to the comfort dump loader.
    /// </summary>
    private string FamilyText() => CcmFamilies.ToCode(_family);

    #region Unit coding reads

    /// <summary>Reads the coding of the current unit again, used after writes.</summary>
    private Task ReadEepromAndFillUiAsync() =>
        ReadUnitsAsync(new[] { CurrentUnit });

    /// <summary>Reads the coding of every unit.</summary>
    private Task ReadAllUnitsAsync() =>
        ReadUnitsAsync(CcmCodingUnits.All);

    /// <summary>Dumps and interprets the coding block of each given unit and refreshes the UI.</summary>
    private async Task ReadUnitsAsync(IReadOnlyList<CcmCodingUnit> units)
    {
        // Returns without reading while another bus operation runs; callers must clear _isBusy
        // before calling, as Apply_Click does.
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        try
        {
            foreach (var unit in units)
            {
                var state = _units.State(unit);
                // Doors reported as not installed are skipped and keep their old state.
                if (_units.IsKnownAbsent(unit))
                {
                    Log($"EasyCCM: {CcmCodingUnits.DiagnosticAddress(unit)} skipped, the door module is not installed (comfort module identification).");
                    continue;
                }

                // Units with no known layout are skipped, because there is no address range to
                // dump.
                if (state.Layout is not { } layout)
                {
                    Log($"EasyCCM: {CcmCodingUnits.DiagnosticAddress(unit)} skipped, coding layout unknown for {_units.RevisionText}.");
                    continue;
                }

                SetFooterStatusKey("easyccm.status.reading_unit", busy: true, "Reading coding of {0}…", _units.UnitName(unit));
                // Yields so the footer text can be shown before the bus work starts.
                await Task.Yield();

                // A failed dump reaches Interpret as null, and the interpreted result says whether
                // the unit is present and, if not, why.
                var rawBytes = await TryReadRangeAsync(unit, layout);
                var read = CcmUnitCodingReader.Interpret(unit, layout, rawBytes, _family);
                foreach (var warning in read.Segment.Warnings)
                {
                    Log("[WARN] " + warning);
                }

                _units.ApplyRead(read);
                // After ApplyRead, the mismatches of the unit on screen are taken again from its
                // state so Apply plans against the fresh ones.
                if (unit == CurrentUnit)
                {
                    _codingMismatches = state.Mismatches;
                }

                Log(read.Present
                    ? $"EasyCCM: {CcmCodingUnits.DiagnosticAddress(unit)} coding read, {read.Segment.Bytes.Count} bytes."
                    : $"EasyCCM: {CcmCodingUnits.DiagnosticAddress(unit)} not available ({read.Reason}).");
            }

            // Without debug mode an unselectable unit is replaced by the first selectable one.
            if (!_debugMode && !_units.IsSelectable(CurrentUnit))
            {
                var firstLive = _units.FirstSelectable();
                if (firstLive is { } live)
                {
                    SwitchToUnit(live);
                }
            }

            // The combo is rebuilt after every read because probing can change which units are
            // enabled and selected.
            RebuildUnitCombo();
            RenderReadBytes();
            RenderEditedBytes();
            SelectByte(Math.Min(_selectedByteIndex, Math.Max(0, _byteCount - 1)));
            SetSelectedBit(_selectedBitIndex);

            // The footer ends with a summary of how reading the requested units turned out.
            SetFooterStatus(_units.DescribeReadOutcome(units), busy: false);
        }
        finally
        {
            _isBusy = false;
        }
    }

    /// <summary>
    /// Dumps the address range of the unit's layout with DumpEeprom and returns the bytes of the dump
    /// file, or <c>null</c> when the command fails or the file cannot be read.
    /// </summary>
    private async Task<byte[]> TryReadRangeAsync(CcmCodingUnit unit, CcmCodingLayout layout)
    {
        // The dump is kept in the logs folder under a name that names the unit and the layout.
        var dumpPath = Path.Combine(_logsDir, EasyCcmUnitsPresenter.DumpFileName(unit, layout, DateTime.Now));
        // The range starts at layout.Start and spans layout.Length bytes, covering all stored
        // copies the layout describes.
        var args = $"DumpEeprom {layout.Start} {layout.Length} \"{dumpPath}\"";

        var run = await RunKw1281Async(args);
        if (!run.Success)
        {
            return null;
        }

        try
        {
            // A missing file counts as a failed read, in the same way as a failed command.
            return File.Exists(dumpPath) ? await File.ReadAllBytesAsync(dumpPath) : null;
        }
        catch (Exception ex)
        {
            Log("EasyCCM: dump file unreadable: " + ex.Message);
            return null;
        }
    }

    #endregion

    private void SetFooterStatus(string text, bool busy)
    {
        // Dispatcher.Invoke lets the footer be set from any thread while the controls are touched
        // only on the UI thread.
        Dispatcher.Invoke(() =>
        {
            FooterStatusText.Text = text;
            if (busy)
            {
                FooterProgress.Visibility = Visibility.Visible;
                // IsIndeterminate is set to false before true, so the property changes even when
                // it was already true.
                FooterProgress.IsIndeterminate = false;
                FooterProgress.IsIndeterminate = true;
            }
            else
            {
                FooterProgress.IsIndeterminate = false;
                FooterProgress.Visibility = Visibility.Collapsed;
            }
        });
    }

    /// <summary>
    /// Reads a door coding file that holds either the coding block alone or a full EEPROM dump
    /// starting at address 0000.
    /// </summary>
    private static CcmCodingSegment LoadDoorCodingFromFile(string path, CcmCodingLayout layout, out bool isFullDump)
    {
        // A door dump is either the coding block alone or part of a full EEPROM dump read from
        // address 0000: tell them apart by size, both read with the same segment reader.
        var bytes = File.ReadAllBytes(path);
        // With a 16-byte layout at 0x0100, a 16-byte file is taken as the bare block, a file of
        // 272 bytes or more as a full dump whose bytes 0x0100 to 0x010F are copied out, and a
        // 100-byte file throws.
        if (bytes.Length == layout.Length)
        {
            isFullDump = false;
            return CcmCodingSegmentReader.Read(bytes, layout, Path.GetFileName(path));
        }

        if (bytes.Length >= layout.Start + layout.Length)
        {
            var block = new byte[layout.Length];
            Array.Copy(bytes, layout.Start, block, 0, layout.Length);
            isFullDump = true;
            return CcmCodingSegmentReader.Read(block, layout, Path.GetFileName(path));
        }

        throw new InvalidOperationException(
            $"File does not contain door coding at 0x{layout.Start:X4}: expected either {layout.Length} bytes " +
            $"of coding or a full dump from address 0000 of at least {layout.Start + layout.Length} bytes, got {bytes.Length}.");
    }

    /// <summary>
    /// Puts loaded bytes into the edited state of the current unit and replaces the copy
    /// mismatches, both in the window and in the unit state, so they survive a unit switch.
    /// </summary>
    private void ApplyLoadedCodingToEditedBytes(
        IReadOnlyDictionary<int, byte> bytes,
        IReadOnlyList<CcmCodingCopyMismatch> mismatches)
    {
        _codingMismatches = mismatches;
        _units.CurrentState.Mismatches = mismatches;
        foreach (var kv in bytes)
        {
            // Keys outside the edited array are skipped, so a dump with more bytes than the unit
            // cannot write past it.
            if (kv.Key < 0 || kv.Key >= _editedBytes.Length)
            {
                continue;
            }

            _editedBytes[kv.Key] = kv.Value;
            _hasEditedBytes[kv.Key] = true;
        }

        RenderEditedBytes();
        // With no bytes the index becomes -1, which SelectByte treats as out of range and only
        // refreshes the address text.
        SelectByte(Math.Min(_selectedByteIndex, ByteCount - 1));
        SetSelectedBit(_selectedBitIndex);
    }

    private void SetChipSelected(Border chip, bool selected)
    {
        chip.Style = (Style)FindResource(selected ? "ByteChipSelected" : "ByteChip");
    }

    /// <summary>
    /// Selection takes priority over change: a byte read as 0x1A and edited to 0x1B gets
    /// ByteChipDiff unless it is selected, and an unread byte never counts as changed.
    /// </summary>
    private void SetChipVisualState(Border chip, int byteIndex, bool selected)
    {
        var changed = _hasReadBytes[byteIndex] && _hasEditedBytes[byteIndex] && (_readBytes[byteIndex] != _editedBytes[byteIndex]);
        var style = selected
            ? "ByteChipSelected"
            : changed
                ? "ByteChipDiff"
                : "ByteChip";
        chip.Style = (Style)FindResource(style);
    }

    /// <summary>
    /// Opens the byte dialog for one byte, starting from the edited value or 0x00 when there is
    /// none, and applies the result only if the dialog returns true.
    /// </summary>
    private void EditByteByDialog(int byteIndex)
    {
        if (byteIndex < 0 || byteIndex >= _byteCount)
        {
            return;
        }

        var current = _hasEditedBytes[byteIndex] ? _editedBytes[byteIndex] : (byte)0x00;

        var dialog = new EasyCcmByteEditDialog(byteIndex, current)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _editedBytes[byteIndex] = dialog.Value;
        // The edited flag is set like in bit editing, so the new value takes part in the write
        // plan.
        _hasEditedBytes[byteIndex] = true;
        RenderEditedBytes();
        SelectByte(byteIndex);
        SetSelectedBit(_selectedBitIndex);
        SetFooterStatusKey("easyccm.status.byte_updated", busy: false, "Byte {0} updated to 0x{1:X2}.", byteIndex, dialog.Value);
        Log($"EasyCCM: Byte{byteIndex} edited via dialog -> 0x{dialog.Value:X2}");
    }

    /// <summary>
    /// Explains why the write is blocked, lists the blocking bytes and tells the user to read again
    /// before trying once more.
    /// </summary>
    private async Task ShowCopyMismatchAsync(CodingWritePlan plan)
    {
        var text = string.Format(L("ccm.copies_differ.body",
            "For these coding bytes all three copies in the controller differ, so there is no majority to trust and writing is blocked.\n\n{0}\n\nRead the controller again. If they still differ, the coding of this controller is already inconsistent - send the dump and the log to the developer."),
            CodingWritePlanner.DescribeBlockers(plan));
        ThemedMessageBox.Show(this, text, L("ccm.copies_differ.title", "Coding copies do not match"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        await Task.CompletedTask;
    }

    /// <summary>Localized UI string by key, falls back to the given default text.</summary>
    private static string L(string key, string fallback = null)
    {
        var value = global::Comfort.Core.Localization.LocalizationManager.Instance.T(key, fallback);
        // Escaped \r\n and \n sequences stored in the text become real line breaks, then line
        // feeds are turned into the platform newline.
        return value.Replace("\\r\\n", "\r\n").Replace("\\n", "\n").Replace("\n", Environment.NewLine);
    }

    /// <summary>Localized format string by key.</summary>
    private static string LF(string key, params object[] args)
    {
        var fmt = L(key);
        // If the text does not fit the arguments, the unformatted text is shown instead of
        // throwing.
        try { return string.Format(CultureInfo.CurrentUICulture, fmt, args); }
        catch { return fmt; }
    }

    /// <summary>Localized format string by key with explicit fallback text.</summary>
    private static string LF(string key, string fallback, params object[] args)
    {
        var fmt = L(key, fallback);
        try { return string.Format(CultureInfo.CurrentUICulture, fmt, args); }
        catch { return fmt; }
    }

    /// <summary>Footer status message from a localization key.</summary>
    private void SetFooterStatusKey(string key, bool busy, string fallback = null, params object[] args)
    {
        // With arguments the text is formatted and falls back to the key itself when no fallback
        // is given; without arguments it is used as it is.
        var t = (args != null && args.Length > 0)
            ? LF(key, fallback ?? key, args)
            : L(key, fallback);
        SetFooterStatus(t, busy);
    }
}
