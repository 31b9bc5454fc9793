/*
 * A WPF window that reads a .bin file into one byte array, shows it in a DataGrid as rows of 16
 * bytes, and saves that array back. The grid has an offset column, sixteen byte columns and an
 * ASCII column. Users can edit single bytes, paste hex from the clipboard, zero selected bytes,
 * search for a byte pattern and jump to an offset. Every edit writes to _data first, marks the
 * byte in _changed for highlighting and sets _modified. It then redraws only the affected rows
 * through the dispatcher, after the grid has finished its own edit handling. _modified drives the
 * " *" in CurrentFileDisplay and the prompt to discard unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Comfort.Core.DumpEditor;
using Comfort.Core.Localization;
using Comfort.UI;
using Microsoft.Win32;

namespace Comfort.Modules.Comfort.Windows.DumpEditor;

public partial class DumpEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Set in the Loaded handler. Until then, the combo-box handlers and ApplyOffsetFormatToRows
    /// return early, so selection events raised while the XAML loads, and the call made from the
    /// constructor's LoadBytes, do nothing.
    /// </summary>
    private bool _uiReady;

    /// <summary>
    /// Shows only the file name, with " *" when there are unsaved edits; for example, an edited
    /// C:\x\fw.bin shows "fw.bin *". Because this value is computed, every change to _filePath or
    /// _modified must be followed by Notify(nameof(CurrentFileDisplay)) or the binding shows a
    /// stale value.
    /// </summary>
    public string CurrentFileDisplay
        => _filePath != null
            ? Path.GetFileName(_filePath) + (_modified ? " *" : "")
            : L("dumpEditor.file.none", "(no file)");

    public event PropertyChangedEventHandler? PropertyChanged;

    private byte[] _data = Array.Empty<byte>();
    /// <summary>
    /// Kept the same length as _data by EnsureChanged. Index i becomes true once byte i is edited,
    /// and all flags are cleared on each load. Saving does not clear them, so highlights stay
    /// visible after a save.
    /// </summary>
    private bool[] _changed = Array.Empty<bool>();
    private string? _filePath;
    private bool _modified;

    /// <summary>
    /// The pattern from the last Find dialog. _findStartIndex is where the next search begins and
    /// moves past each hit; _findWrap is remembered between dialog openings.
    /// </summary>
    private byte[]? _findBytes;
    private int _findStartIndex;
    private bool _findWrap = true;

    private OffsetFormat _offsetFormat = OffsetFormat.Hex;
    private SolidColorBrush _dumpChangedBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2D8CFF")!);

    public DumpEditorWindow()
    {
        // InitializeComponent must run before ApplyLocalization, which reads HexGrid's columns.
        InitializeComponent();
        DataContext = this;
        ApplyLocalization();

        LocalizationManager.Instance.LanguageChanged += LocalizationManager_LanguageChanged;
        // Unsubscribes on close, so the LocalizationManager singleton no longer holds a reference
        // to a closed window through its event.
        Closed += (_, __) => LocalizationManager.Instance.LanguageChanged -= LocalizationManager_LanguageChanged;

        Loaded += (_, __) =>
        {
            _uiReady = true;
            ApplyOffsetFormatToRows();
        };

        // Starts with an empty buffer, so ItemsSource, _changed and the status line are consistent
        // even when no file is given.
        LoadBytes(Array.Empty<byte>(), null);
    }

    public DumpEditorWindow(string filePath) : this()
    {
        // The parameterless constructor has already built the grid. If the path does not exist or
        // is not a .bin file, a warning is shown and the window keeps the empty buffer.
        OpenFile(filePath);
    }

    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void LocalizationManager_LanguageChanged(object? sender, EventArgs e)
    {
        // The file display includes the localized "(no file)" placeholder, so it is re-notified
        // along with the headers.
        ApplyLocalization();
        Notify(nameof(CurrentFileDisplay));
    }

    private void ApplyLocalization()
    {
        // The layout is offset + 16 bytes + ASCII = 18 columns. Below that count, indices 0 and 17
        // would not be those columns, so nothing is renamed. Byte column headers are left
        // untouched.
        if (HexGrid?.Columns?.Count >= 18)
        {
            HexGrid.Columns[0].Header = L("dumpEditor.col.offset", "Offset");
            HexGrid.Columns[17].Header = L("dumpEditor.col.ascii", "ASCII");
        }
    }

    private void OffsetFormatCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;              // Ignore calls before the UI is ready
        if (OffsetFormatCombo.SelectedItem is not ComboBoxItem item) return;
        // A missing or unknown Tag falls back to Hex, as does any value other than "Dec" or
        // "HexDec".
        var mode = item.Tag?.ToString() ?? "Hex";
        _offsetFormat = mode switch
        {
            "Dec" => OffsetFormat.Dec,
            "HexDec" => OffsetFormat.HexDec,
            _ => OffsetFormat.Hex
        };
        ApplyOffsetFormatToRows();
    }

    private void SetStatus(string text)
    {
        StatusText.Text = text;
    }

    /// <summary>
    /// Passed to every DumpRow as a callback. The bounds check returns false, rather than throwing,
    /// for positions past the end of the buffer, such as the unused tail of a final partial row.
    /// </summary>
    private bool IsChangedAt(int abs) => abs >= 0 && abs < _changed.Length && _changed[abs];

    /// <summary>
    /// Replaces the whole buffer and resets modified state, change flags and search state, so a
    /// Find Next after loading does not resume at an index from the previous data. A null array
    /// becomes an empty one.
    /// </summary>
    private void LoadBytes(byte[] bytes, string? path)
    {
        _data = bytes ?? Array.Empty<byte>();
        _filePath = path;
        _modified = false;

        EnsureChanged();
        // EnsureChanged reallocates only when the length differs. Clearing also covers a new file
        // of the same length, so old highlights do not carry over.
        Array.Clear(_changed, 0, _changed.Length);

        _findBytes = null;
        _findStartIndex = 0;

        // Rows are rebuilt from scratch here. Edits elsewhere refresh individual rows instead of
        // reassigning ItemsSource.
        HexGrid.ItemsSource = BuildRows(_data);
        ApplyOffsetFormatToRows();          // Update the display once the DataGrid is recreated
        Notify(nameof(CurrentFileDisplay));
        SetStatus(LF("dumpEditor.status.size", "Size: {0} bytes", _data.Length));
    }

    private void EnsureChanged()
    {
        if (_changed == null || _changed.Length != _data.Length)
            _changed = new bool[_data.Length];
    }

    private List<DumpRow> BuildRows(byte[] bytes)
    {
        // Rounds up to whole rows. For example, 33 bytes gives (33 + 15) / 16 = 3 rows at offsets
        // 0, 16 and 32, and the last row holds one byte. An empty buffer gives zero rows.
        int rowCount = (bytes.Length + 15) / 16;
        var rows = new List<DumpRow>(rowCount);
        for (int r = 0; r < rowCount; r++)
        {
            // Each row gets its starting offset, the same buffer reference used by the window, and
            // the IsChangedAt callback for highlighting.
            var row = new DumpRow(r * 16, bytes, IsChangedAt);
            row.SetOffsetFormat(_offsetFormat);
            rows.Add(row);
        }
        return rows;
    }

    private void OpenFile(string path)
    {
        if (!File.Exists(path))
        {
            ThemedMessageBox.Show(this, L("dumpEditor.error.file_not_found", "File not found."), L("dumpEditor.msg.title", "Dump"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The extension check ignores case, so "DUMP.BIN" is accepted.
        if (!string.Equals(Path.GetExtension(path), ".bin", StringComparison.OrdinalIgnoreCase))
        {
            ThemedMessageBox.Show(this, L("dumpEditor.error.open_only_bin", "Only .bin files can be opened."), L("dumpEditor.msg.title", "Dump"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        LoadBytes(File.ReadAllBytes(path), path);
    }

    private bool ConfirmDiscardIfNeeded()
    {
        // Returns true when nothing is unsaved or when the user answers Yes. Both closing and Open
        // rely on it.
        if (!_modified) return true;
        return ThemedMessageBox.Show(this,
            L("dumpEditor.confirm_discard.body", "There are unsaved changes. Close without saving?"),
            L("dumpEditor.msg.title", "Dump"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!ConfirmDiscardIfNeeded())
        {
            // Cancelling keeps the window open with the buffer and its unsaved edits intact.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    // ---------------------------
    // Files
    // ---------------------------
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Asks before the file dialog appears, so declining keeps the current buffer and the
        // dialog never opens.
        if (!ConfirmDiscardIfNeeded()) return;

        var dlg = new OpenFileDialog
        {
            Filter = L("dumpEditor.fileDialog.filter", "Binary dump (*.bin)|*.bin"),
            Title = L("dumpEditor.openDialog.title", "Open dump (.bin)")
        };
        if (dlg.ShowDialog(this) == true)
            OpenFile(dlg.FileName);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A buffer that was never loaded from or saved to a file has no path, so saving goes
        // through Save As to choose one.
        if (_filePath == null)
        {
            SaveAs_Click(sender, e);
            return;
        }

        // Writes the whole buffer, replacing the file's previous contents.
        File.WriteAllBytes(_filePath, _data);
        _modified = false;
        Notify(nameof(CurrentFileDisplay));
        SetStatus(LF("dumpEditor.status.saved", "Saved: {0}", _filePath));
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = L("dumpEditor.fileDialog.filter", "Binary dump (*.bin)|*.bin"),
            Title = L("dumpEditor.saveAsDialog.title", "Save dump as (.bin)"),
            FileName = _filePath == null ?  L("dumpEditor.saveAsDialog.default_name", "dump.bin") : Path.GetFileName(_filePath)
        };

        if (dlg.ShowDialog(this) == true)
        {
            // _filePath is assigned only after this check passes, so a rejected name leaves the
            // previous save target unchanged.
            if (!string.Equals(Path.GetExtension(dlg.FileName), ".bin", StringComparison.OrdinalIgnoreCase))
            {
                ThemedMessageBox.Show(this, L("dumpEditor.error.save_only_bin", "Only .bin files can be saved."), L("dumpEditor.msg.title", "Dump"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _filePath = dlg.FileName;
            File.WriteAllBytes(_filePath, _data);
            _modified = false;
            Notify(nameof(CurrentFileDisplay));
            SetStatus(LF("dumpEditor.status.saved", "Saved: {0}", _filePath));
        }
    }

    // ---------------------------
    // Find / Go to
    // ---------------------------
    private void Find_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FindDialog { Owner = this };
        dlg.WrapAround = _findWrap;
        if (dlg.ShowDialog() == true)
        {
            try
            {
                // Pattern conversion happens in the dialog. Any exception it throws is shown as a
                // warning by the catch below, and the previous search state is kept.
                _findBytes = dlg.GetPatternBytes();
                _findWrap = dlg.WrapAround;
                // The search starts at the caret cell. With no caret cell, the index is -1, which
                // is clamped to 0.
                _findStartIndex = GetCaretAbsoluteIndex();
                if (_findStartIndex < 0) _findStartIndex = 0;
                if (!DoFindNext())
                    ThemedMessageBox.Show(this, L("dumpEditor.find.not_found", "Not found."), L("dumpEditor.findDialog.title", "Find"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, ex.Message, L("dumpEditor.findDialog.title", "Find"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void FindNext_Click(object sender, RoutedEventArgs e)
    {
        // With no usable pattern yet, Find Next behaves like Find and opens the dialog.
        if (_findBytes == null || _findBytes.Length == 0)
        {
            Find_Click(sender, e);
            return;
        }

        if (!DoFindNext())
            ThemedMessageBox.Show(this, L("dumpEditor.find.not_found", "Not found."), L("dumpEditor.findDialog.title", "Find"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private bool DoFindNext()
    {
        // The search needs both a non-empty pattern and a non-empty buffer.
        if (_findBytes == null || _findBytes.Length == 0) return false;
        if (_data.Length == 0) return false;

        var r = DumpSearch.FindNext(_data, _findBytes, _findStartIndex, _findWrap);
        if (!r.Found) return false;

        SelectAbsoluteIndex(r.Index);
        // Moves the start past this hit, so repeated Find Next calls move on instead of matching
        // the same place again. The status line shows the index in hex and says when the search
        // wrapped.
        _findStartIndex = DumpSearch.NextStart(r.Index, _findBytes.Length);
        SetStatus(r.Wrapped ? LF("dumpEditor.status.found_wrap", "Found (wrap): 0x{0:X}", r.Index) : LF("dumpEditor.status.found", "Found: 0x{0:X}", r.Index));
        return true;
    }

    private void GoTo_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives the buffer length. SelectAbsoluteIndex clamps the result anyway.
        var dlg = new GoToDialog(_data.Length) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            int idx = dlg.Offset;
            SelectAbsoluteIndex(idx);
            SetStatus(LF("dumpEditor.status.goto", "Go to: 0x{0:X}", idx));
        }
    }

    // ---------------------------
    // Edit
    //   Hex: 2 digit input (a single digit is padded with a leading zero)
    // ---------------------------
    private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Only committed edits are applied, and a cancelled edit leaves the buffer alone. Every
        // exit path refreshes the row from _data through BeginInvoke, because this handler runs
        // while the grid is still finishing the edit. The refresh has to happen after that so the
        // cell shows the buffer's value.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (e.Row.Item is not DumpRow row) return;

        // The DataGrid column order consists of [0]=Offset, [1]..[16]=bytes, [17]=ASCII.
        int displayIdx = e.Column.DisplayIndex; // 0=Offset
        // DisplayIndex is used, so a byte column maps to a byte by its position; for example,
        // DisplayIndex 5 is byte 4 of the row. The offset and ASCII columns fall outside 0..15 and
        // are ignored.
        int byteInRow = displayIdx - 1;         // 0..15
        if (byteInRow < 0 || byteInRow > 15) return;

        // With IsInputMethodEnabled="False," it is usually a TextBox.
        if (e.EditingElement is not TextBox tb) return;

        var s = (tb.Text ?? "").Trim();
        // A single digit is padded, so "A" becomes "0A".
        if (s.Length == 1)
            s = "0" + s;
        // A cell emptied by the user just reverts to the stored byte.
        if (string.IsNullOrWhiteSpace(s))
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                row.RefreshFromBuffer(_data);
            }));
            return;
        }

        // Validate after editing (even if preview filtering was bypassed)
        if (TryParseHexByte(s, out var value) == false)
        {
            ThemedMessageBox.Show(this, L("dumpEditor.edit.invalid_hex", "Enter a HEX byte: 00..FF"), L("dumpEditor.edit.title", "Edit"), MessageBoxButton.OK, MessageBoxImage.Warning);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                row.RefreshFromBuffer(_data);
            }));
            return;
        }
        // For example, a row at offset 32 with byte column 4 gives 36. The unsigned comparison
        // also turns a negative value into a large one, so one test rejects both ends. This
        // includes cells past the end of data in a final partial row.
        int absolute = row.Offset + byteInRow;
        if ((uint)absolute >= (uint)_data.Length)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                row.RefreshFromBuffer(_data);
            }));
            return;
        }

        EnsureChanged();
        // Re-entering the same value sets no flag and does not mark the buffer modified.
        if (_data[absolute] == value)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                row.RefreshFromBuffer(_data);
            }));
            return;
        }

        _data[absolute] = value;
        EnsureChanged();
        _changed[absolute] = true;      // ★ Highlight this byte.
        _modified = true;

        // Instead of overwriting all rows with ItemsSource, only the row being edited should be updated.
        Notify(nameof(CurrentFileDisplay));
        // Background priority lets the grid's own commit and layout run first, then redraws only
        // this row and updates the status.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            row.RefreshFromBuffer(_data);     // ★ Change only this row
            SetStatus(LF("dumpEditor.status.changed", "Changed: 0x{0:X} = {1:X2}", absolute, value));
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    // Intercept key input
    // - Ctrl+V: Convert clipboard input (spaces/newlines are ignored) into bytes and reflect them from the caret cell.
    // - Space/Delete: Zero out the selected cell(s).
    // ---------------------------
    private void HexGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Paste (The caret position will be used as the starting position)
        if (e.Key == System.Windows.Input.Key.V && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
        {
            // Marking the key handled stops the grid and the editing TextBox from processing
            // Ctrl+V themselves. Open edits are committed before the buffer is overwritten.
            e.Handled = true;
            CommitGridEdits();
            PasteHexFromClipboard();
            return;
        }

        // Delete (Space/Delete) Click here to zero out selected cell(s).
        if (e.Key == System.Windows.Input.Key.Space || e.Key == System.Windows.Input.Key.Delete)
        {
            // Space and Delete are consumed here, so they never reach an editing cell as typed
            // text.
            e.Handled = true;
            CommitGridEdits();
            FillSelectionWithZero();
        }
    }

    /// <summary>
    /// Pasting overwrites; it never inserts, and the buffer length never changes. Writing starts at
    /// the lowest selected byte, or at the caret when nothing is selected. For example, with a
    /// 10-byte buffer, start 8 and 5 parsed bytes, count is min(5, 2) = 2: bytes 8 and 9 are
    /// written and the rest are dropped. Only bytes whose value actually differs are flagged as
    /// changed.
    /// </summary>
    private void PasteHexFromClipboard()
    {
        if (_data.Length == 0) return;
        EnsureChanged();

        // Complete any open edits before modifying the buffer.
        HexGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        HexGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        var text = System.Windows.Clipboard.GetText();
        if (string.IsNullOrWhiteSpace(text)) return;

        if (!TryParseHexBytes(text, out var bytes, out var error))
        {
            // A null parser error falls back to a generic localized message.
            ThemedMessageBox.Show(this, error ?? L("dumpEditor.paste.parse_failed", "Failed to parse HEX."), L("dumpEditor.paste.title", "Paste"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        int start = GetPasteStartIndex();
        if (start < 0) start = 0;
        // A caret on the unused tail of the last row can point past the data; such a paste does
        // nothing.
        if (start >= _data.Length) return;

        int count = Math.Min(bytes.Count, _data.Length - start);

        bool anyChanged = false;
        for (int i = 0; i < count; i++)
        {
            int abs = start + i;
            byte v = bytes[i];
            if (_data[abs] != v)
            {
                _data[abs] = v;
                if ((uint)abs < (uint)_changed.Length) _changed[abs] = true;
                anyChanged = true;
            }
        }

        if (!anyChanged)
        {
            SetStatus(L("dumpEditor.status.paste_no_changes", "Paste: no changes"));
            return;
        }

        _modified = true;
        Notify(nameof(CurrentFileDisplay));

        // endPaste is the last byte written. The rows from start to endPaste are redrawn and the
        // caret moves there once the grid has settled.
        int endPaste = start + count - 1;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshRowsForRange(start, endPaste);
            SelectAbsoluteIndex(endPaste);
        }), System.Windows.Threading.DispatcherPriority.Background);

        SetStatus(LF("dumpEditor.status.paste_done", "Inserted {0} byte(s) from 0x{1:X}", count, start));
    }

    /// <summary>
    /// Zeroes every selected byte cell, or only the caret's byte when no byte cells are selected.
    /// DumpBufferEdits.Fill returns a range whose Any tells whether anything changed. First and
    /// Last bound the rows to redraw.
    /// </summary>
    private void FillSelectionWithZero()
    {
        if (_data.Length == 0) return;
        EnsureChanged();

        // Complete any open edits before modifying the buffer.
        HexGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        HexGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        var abs = GetSelectedAbsoluteByteIndices();
        if (abs.Count == 0)
        {
            int caret = GetCaretAbsoluteIndex();
            if (caret >= 0 && caret < _data.Length)
                abs.Add(caret);
        }

        if (abs.Count == 0) return;

        var range = DumpBufferEdits.Fill(_data, _changed, abs, 0x00);
        if (!range.Any)
        {
            SetStatus(L("dumpEditor.status.delete_no_changes", "Delete: no changes"));
            return;
        }

        _modified = true;
        Notify(nameof(CurrentFileDisplay));

        int minAbs = range.First;
        int maxAbs = range.Last;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshRowsForRange(minAbs, maxAbs);
            SelectAbsoluteIndex(minAbs);
        }), System.Windows.Threading.DispatcherPriority.Background);

        // The count reported is the number of targeted cells, which includes cells that were
        // already zero.
        SetStatus(LF("dumpEditor.status.zeroed", "Zeroed: {0} byte(s)", abs.Count));
    }

    private int GetPasteStartIndex()
    {
        var abs = GetSelectedAbsoluteByteIndices();
        // Uses the lowest index, regardless of the order in which cells were selected.
        if (abs.Count > 0) return abs.Min();
        return GetCaretAbsoluteIndex();
    }

    private List<int> GetSelectedAbsoluteByteIndices()
    {
        var list = new List<int>();
        if (HexGrid.SelectedCells == null || HexGrid.SelectedCells.Count == 0) return list;

        foreach (DataGridCellInfo ci in HexGrid.SelectedCells)
        {
            if (ci.Item is not DumpRow row) continue;
            int displayIdx = ci.Column?.DisplayIndex ?? -1;
            int byteInRow = displayIdx - 1; // 0..15 (Column 0 is offset)
            // Skips the offset and ASCII columns, so only byte cells contribute indices.
            if (byteInRow < 0 || byteInRow > 15) continue;
            list.Add(row.Offset + byteInRow);
        }
        return list;
    }

    private void RefreshRowsForRange(int startAbs, int endAbs)
    {
        if (HexGrid.ItemsSource is not IList<DumpRow> rows) return;
        // Accepts the bounds in either order.
        if (startAbs > endAbs) (startAbs, endAbs) = (endAbs, startAbs);

        // Converts byte indices to row indices and clamps them to existing rows; for example,
        // bytes 20..40 become rows 1..2.
        int startRow = Math.Max(0, startAbs / 16);
        int endRow = Math.Min(rows.Count - 1, endAbs / 16);
        for (int r = startRow; r <= endRow; r++)
            rows[r].RefreshFromBuffer(_data);

        // Update the visual display immediately
        HexGrid.UpdateLayout();
    }

    private void CommitGridEdits()
    {
        // Close edits in progress (switch rows to display mode)
        HexGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        HexGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
    }

    private void HexGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Hex byte TextBox (columns 1..16) for editing
        if (e.EditingElement is not TextBox tb) return;

        // ★ Only two digits can be typed in Hex text boxes.
        tb.MaxLength = 2;

        // If the IME is on, there is a common problem that the physical key input is not reflected in TextBox.
        System.Windows.Input.InputMethod.SetIsInputMethodEnabled(tb, false);

        // Filter typed and pasted text directly on the TextBox so that only hex digits get through.
        tb.PreviewTextInput -= HexOnly_PreviewTextInput;
        tb.PreviewTextInput += HexOnly_PreviewTextInput;

        // Applies the same remove-then-add rule to the paste handler.
        System.Windows.DataObject.RemovePastingHandler(tb, HexOnly_OnPaste);
        System.Windows.DataObject.AddPastingHandler(tb, HexOnly_OnPaste);
    }

    private void HexByte_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;

        // Uppercase the input without relying on a binding converter.
        var up = tb.Text.ToUpperInvariant();
        if (up != tb.Text)
        {
            // Assigning Text moves the caret, so its old position is restored and clamped to the
            // new length.
            int caret = tb.CaretIndex;
            tb.Text = up;
            tb.CaretIndex = Math.Min(caret, tb.Text.Length);
        }
    }
    // Typed or pasted text that holds anything but hex digits is refused as a whole.
    private void HexOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(Uri.IsHexDigit);

    private void HexOnly_OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Cancels the paste when the data is not text, or when the text, ignoring surrounding
        // whitespace, contains anything but hex digits.
        if (e.DataObject.GetData(DataFormats.Text) is not string text || !text.Trim().All(Uri.IsHexDigit))
            e.CancelCommand();
    }

    private static bool TryParseHexBytes(string input, out List<byte> bytes, out string? error)
    {
        // The localizer L is passed along, so parse error messages come back already translated.
        return DumpHexParser.TryParseBytes(input, L, out bytes, out error);
    }

    private void ChangedColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;              // Ignore calls before the UI is ready
        if (ChangedColorCombo.SelectedItem is not ComboBoxItem item) return;

        // The Tag holds a color string such as "#FF2D8CFF". An empty or missing Tag leaves the
        // color unchanged.
        var tag = item.Tag?.ToString();     // set in XAML (e.g. "#FF2D8CFF")
        if (string.IsNullOrWhiteSpace(tag)) return;

        // Change only the color of the brush (keep the highlight function as it is)
        var c = (Color)ColorConverter.ConvertFromString(tag)!;
        // Replaces the window resource by key, so elements that look it up dynamically switch
        // color. The change flags themselves are untouched.
        Resources["DumpChangedBrush"] = new SolidColorBrush(c);
    }

    private void ApplyOffsetFormatToRows()
    {
        // Rows built later get the format in BuildRows, so this only needs to update rows that
        // already exist.
        if (!_uiReady) return;              // ★ Non-execution until UI initialization is completed
        if (HexGrid == null) return;
        if (HexGrid.ItemsSource is IEnumerable<DumpRow> rows)
        {
            foreach (var row in rows)
                row.SetOffsetFormat(_offsetFormat);
        }
    }

    // ---------------------------
    // Caret position
    // ---------------------------
    private void Grid_CurrentCellChanged(object? sender, EventArgs e)
    {
        // The caret text is blanked when the current cell has no valid byte, for example a byte
        // cell past the end of the final partial row.
        int abs = GetCaretAbsoluteIndex();
        if (abs < 0 || abs >= _data.Length)
        {
            CaretText.Text = "";
            return;
        }

        CaretText.Text = LF("dumpEditor.status.caret", "Offset: 0x{0:X} ({0})", abs);
    }

    private int GetCaretAbsoluteIndex()
    {
        // If there is more than one DumpRow cell selected, the raw list item can be ambiguous.
        // Prefer HexGrid.CurrentCell.Item, which reflects the caret cell.
        if (HexGrid.CurrentCell.Item is not DumpRow row) return -1;
        int displayIdx = HexGrid.CurrentCell.Column?.DisplayIndex ?? -1;
        int byteInRow = displayIdx - 1; // 0..15 (Column 0 is offset)
        // The offset and ASCII columns give the row's starting offset. For example, DisplayIndex
        // 17 gives byteInRow 16, so the result is row.Offset.
        if (byteInRow < 0 || byteInRow > 15) return row.Offset;
        return row.Offset + byteInRow;
    }

    private void SelectAbsoluteIndex(int absoluteIndex)
    {
        if (_data.Length == 0) return;
        // Clamps out-of-range requests: -5 becomes 0, and anything past the end becomes the last
        // byte.
        if (absoluteIndex < 0) absoluteIndex = 0;
        if (absoluteIndex >= _data.Length) absoluteIndex = _data.Length - 1;

        // For example, index 37 maps to row 2 and byte 5, which is the column with DisplayIndex 6.
        int rowIndex = absoluteIndex / 16;
        int byteInRow = absoluteIndex % 16;

        if (HexGrid.ItemsSource is not IList<DumpRow> rows) return;
        if (rowIndex < 0 || rowIndex >= rows.Count) return;

        HexGrid.ScrollIntoView(rows[rowIndex]);

        // Find the column for byte 0..15 (column 1 is Byte0; fall back to column [1])
        var col = HexGrid.Columns.FirstOrDefault(c => c.DisplayIndex == 1 + byteInRow);
        if (col == null) col = HexGrid.Columns[1];

        // Clears the old selection so only the target cell is selected, making later pastes and
        // zero fills start there. Focus sends keyboard input back to the grid.
        HexGrid.SelectedCells.Clear();
        HexGrid.CurrentCell = new DataGridCellInfo(rows[rowIndex], col);
        HexGrid.SelectedCells.Add(new DataGridCellInfo(rows[rowIndex], col));
        HexGrid.Focus();

        CaretText.Text = LF("dumpEditor.status.caret", "Offset: 0x{0:X} ({0})", absoluteIndex);
    }

    // ---------------------------
    // Localization helpers
    // ---------------------------
    private static string L(string key, string? fallback = null)
        => LocalizationManager.Instance.T(key, fallback)
            .Replace(@"\r\n", "\r\n")
            .Replace(@"\n", "\n")
            .Replace("\n", Environment.NewLine);

    /// <summary>
    /// Fetches the template through L, which also turns the literal sequences \n and \r\n into real
    /// line breaks. It then formats with the current UI culture. If a translated template is
    /// malformed and formatting throws, the template is returned unformatted.
    /// </summary>
    private static string LF(string key, string fallback, params object[] args)
    {
        var tpl = L(key, fallback);
        try { return string.Format(CultureInfo.CurrentUICulture, tpl, args); }
        catch { return tpl; }
    }

    /// <summary>
    /// Expects an already trimmed, two-character string; the edit handler pads a single digit
    /// before calling it.
    /// </summary>
    private static bool TryParseHexByte(string s, out byte value)
    {
        return DumpHexParser.TryParseByte(s, out value);
    }
}
