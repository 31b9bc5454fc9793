/*
 * Lets the user edit the connection, logging, EEPROM, driver, update and licensing values held in
 * SettingsStore.Current. The constructor fills every control from the current settings through
 * LoadUi. Only Save_Click writes values back, after it validates the port, the two baud rates and
 * the chunk size, then it persists them with SettingsStore.Save and closes with DialogResult true.
 * The port list is rebuilt from detected cables and serial ports each time the drop-down opens,
 * and the saved value stays selectable even when its device is absent. The HEX driver button acts
 * on the action cached by RefreshHexDriverStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Comfort.Core.Diagnostics;
using Comfort.Core.Kw1281;
using Comfort.Core.Licensing;
using Comfort.Core.Localization;
using Comfort.Core.Settings;
using Comfort.UI;
using Microsoft.Win32;

namespace Comfort.Windows;

public partial class AdvancedSettingsWindow : Window
{
    /// <summary>
    /// Shown in the key box when a key hash is already stored, because settings keep only the hash
    /// and not the key text.
    /// </summary>
    private const string KeyPlaceholder = "••••••••";
    /// <summary>
    /// True while the key box still holds the placeholder set by LoadUi; in that state Save_Click
    /// leaves the stored hash untouched.
    /// </summary>
    private bool _keyIsPlaceholder;
    /// <summary>
    /// Action last reported by HexDriverPresenter.Describe; the button handler reads it, so it
    /// performs the action whose label the user saw.
    /// </summary>
    private HexDriverAction _hexDriverAction;

    public AdvancedSettingsWindow()
    {
        InitializeComponent();
        // Limits height to 90% of the work area but never below 480, e.g. a 1040-unit work area
        // gives 936.
        MaxHeight = Math.Max(480, System.Windows.SystemParameters.WorkArea.Height * 0.9);
        // Values are loaded before the TextChanged handler is attached, so loading the placeholder
        // raises no key-change handling.
        LoadUi();
        HiddenFeatureKeyTextBox.TextChanged += HiddenFeatureKey_TextChanged;
        PreviewKeyDown += Window_PreviewKeyDown;
    }

    /// <summary>
    /// Holds at most the last three letters typed with Shift held.
    /// </summary>
    private string _vagBuffer = "";
    /// <summary>
    /// Typing Shift+V, Shift+A, Shift+G in a row reveals the hidden key, license, trace and
    /// file-logging rows. Any key that is not a Shift-held letter resets the buffer, so the three
    /// letters must come consecutively.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && e.Key >= Key.A && e.Key <= Key.Z)
        {
            _vagBuffer += e.Key.ToString();
            // Keeps only the last three letters, e.g. "XVAG" becomes "VAG", so a match can follow
            // stray letters.
            if (_vagBuffer.Length > 3) _vagBuffer = _vagBuffer[^3..];
            if (_vagBuffer == "VAG")
            {
                HiddenKeyRow.Visibility = Visibility.Visible;
                LicenseCodeRow.Visibility = Visibility.Visible;
                TraceRow.Visibility = Visibility.Visible;
                FileLoggingRow.Visibility = Visibility.Visible;
                // Cleared after a match, so the rows are revealed again only by a fresh full
                // sequence.
                _vagBuffer = "";
            }
        }
        else
        {
            _vagBuffer = "";
        }
    }

    /// <summary>
    /// Once the text differs from the placeholder, Save_Click treats it as a new key. The flag is
    /// never set back to true here.
    /// </summary>
    private void HiddenFeatureKey_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_keyIsPlaceholder && HiddenFeatureKeyTextBox.Text != KeyPlaceholder)
            _keyIsPlaceholder = false;
    }

    private void LoadUi()
    {
        RefreshPortOptions();
        // Rescans each time the list opens, so cables plugged in after the window opened can be
        // chosen.
        ComPortComboBox.DropDownOpened += (_, _) => RefreshPortOptions();

        // Both combo boxes share one list. Their Text is set from settings, and Save_Click parses
        // Text rather than the selected item.
        var baudRates = new[] { 2400, 4800, 9600, 10400, 19200 };
        BaudComboBox.ItemsSource = baudRates;
        BaudComboBox.Text = SettingsStore.Current.BaudRate.ToString();
        ClusterBaudComboBox.ItemsSource = baudRates;
        ClusterBaudComboBox.Text = SettingsStore.Current.ClusterBaudRate.ToString();

        ClusterPersistentSessionCheckBox.IsChecked = SettingsStore.Current.ClusterPersistentSession;
        ComfortPersistentSessionCheckBox.IsChecked = SettingsStore.Current.ComfortPersistentSession;
        FileLoggingEnabledCheckBox.IsChecked = SettingsStore.Current.FileLoggingEnabled;
        StartupLicenseTraceCheckBox.IsChecked = SettingsStore.Current.StartupLicenseTraceEnabled;

        // The stored unlock state controls the auto-update and mirror-patch rows; the Shift-letter
        // sequence does not affect these two rows.
        var hiddenFeaturesUnlocked = HiddenFeatureAccess.IsUnlocked(SettingsStore.Current);
        AutoUpdateRow.Visibility = hiddenFeaturesUnlocked ? Visibility.Visible : Visibility.Collapsed;
        AutoUpdateCheckBox.IsChecked = SettingsStore.Current.AutoUpdate;
        DebugUpdateChannelCheckBox.IsChecked = SettingsStore.Current.UseDebugUpdateChannel;
        LogsDirectoryTextBox.Text = SettingsStore.Current.LogsDirectory ?? "";
        // Shown in kilobytes, rounded down and at least 1, e.g. 1,048,576 bytes shows 1024 and 500
        // bytes shows 1.
        var logMaxKb = Math.Max(1, SettingsStore.Current.LogMaxBytes / 1024);
        LogMaxKbTextBox.Text = logMaxKb.ToString();
        EepromWriteChunkSizeTextBox.Text = SettingsStore.Current.EepromWriteChunkSizeBytes.ToString();
        FastEepromReadCheckBox.IsChecked = SettingsStore.Current.FastEepromRead;
        RossTechLibraryTextBox.Text = SettingsStore.Current.RossTechLibraryPath ?? string.Empty;
        UseThirdPartyDriversCheckBox.IsChecked = SettingsStore.Current.UseThirdPartyDrivers;
        RefreshHexDriverStatus();
        MirrorPatchIgnoreRow.Visibility = hiddenFeaturesUnlocked ? Visibility.Visible : Visibility.Collapsed;
        MirrorPatchIgnoreCompatibilityCheckBox.IsChecked = SettingsStore.Current.MirrorPatchIgnoreCompatibility;

        // Only the hash is known here, so the box shows the placeholder instead of a key.
        if (!string.IsNullOrWhiteSpace(SettingsStore.Current.HiddenFeatureUnlockKeyHash))
        {
            HiddenFeatureKeyTextBox.Text = KeyPlaceholder;
            _keyIsPlaceholder = true;
        }

        LicenseCodeTextBox.Text = SettingsStore.Current.LicenseCode ?? string.Empty;
    }

    /// <summary>
    /// Any kind other than RossTechHex is labelled VasyaDiagnost.
    /// </summary>
    private static string CableDisplayName(VagCable cable) => cable.Kind switch
    {
        VagCableKind.RossTechHex => "Ross-Tech HEX (" + cable.SerialNumber + ")",
        _ => "VasyaDiagnost (" + cable.SerialNumber + ")"
    };

    private void RossTechLibraryBrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationManager.Instance.T("advanced.rossTechLibrary", "Ross-Tech library"),
            Filter = "RT-USB.dll;RTUS64.dll|RT-USB*.dll;RTUS64.dll|" +
                LocalizationManager.Instance.T("advanced.allFiles", "All files") + "|*.*",
            CheckFileExists = true
        };

        // The typed path may be a folder or a file; either way it picks the dialog's starting
        // folder.
        var currentPath = RossTechLibraryTextBox.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            // Path checks can throw on malformed text; any failure just leaves the dialog's
            // default starting folder.
            try
            {
                var directory = Directory.Exists(currentPath)
                    ? currentPath
                    : Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                    dialog.InitialDirectory = directory;
            }
            catch
            {
                // Ignore invalid saved paths in the file picker.
            }
        }

        // The text changes only when the user confirms a file; cancelling keeps the old value.
        if (dialog.ShowDialog(this) == true)
            RossTechLibraryTextBox.Text = dialog.FileName;
    }

    /// <summary>
    /// The action from Describe decides whether the button appears at all; None hides it.
    /// </summary>
    private void RefreshHexDriverStatus()
    {
        var status = HexDriverPresenter.Describe();
        _hexDriverAction = status.Action;
        HexDriverStatusText.Text = status.Text;
        HexDriverButton.Content = status.ActionText;
        HexDriverButton.Visibility = status.Action == HexDriverAction.None
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Asks for confirmation first, then disables the button while the operation runs. The finally
    /// block re-enables it and re-reads the driver status, even if the operation throws.
    /// </summary>
    private async void HexDriverButton_Click(object sender, RoutedEventArgs e)
    {
        var action = _hexDriverAction;
        if (action == HexDriverAction.None) return;

        var question = HexDriverPresenter.ConfirmText(action);
        if (ThemedMessageBox.Show(this, question, HexDriverPresenter.Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        HexDriverButton.IsEnabled = false;
        try
        {
            HexDriverOperationResult result;
            // Restore calls the vendor-driver restore; every other action except None installs.
            if (action == HexDriverAction.Restore)
            {
                result = await HexDriverManager.RestoreVendorDriverAsync();
            }
            else
            {
                result = await HexDriverManager.InstallAsync();
            }
            AppTraceLogger.Trace("HEXDRIVER",
                "{0}: success={1} cancelled={2}\n{3}", action, result.Success, result.Cancelled, result.Log);
            // After a success it waits 1.5 seconds before showing the result and refreshing the
            // status.
            if (result.Success) await Task.Delay(1500);
            var message = HexDriverPresenter.ResultText(action, result);
            // A null message from ResultText means no box is shown.
            if (message is not null)
                ThemedMessageBox.Show(this, message, HexDriverPresenter.Title,
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        finally
        {
            HexDriverButton.IsEnabled = true;
            RefreshHexDriverStatus();
        }
    }

    /// <summary>
    /// Lists detected cables first, then serial port names sorted case-insensitively. The current
    /// value is the combo's selection, else the saved PortName, else "COM" plus ComPortNumber.
    /// </summary>
    private void RefreshPortOptions()
    {
        // E.g. with nothing selected, an empty PortName and ComPortNumber 3, the current value is
        // "COM3".
        var currentValue = ComPortComboBox.SelectedValue as string ??
                           (!string.IsNullOrWhiteSpace(SettingsStore.Current.PortName)
                               ? SettingsStore.Current.PortName.Trim()
                               : $"COM{SettingsStore.Current.ComPortNumber}");

        var options = new List<PortOption>();

        foreach (var cable in VasyaCableDetector.FindConnectedCables())
        {
            options.Add(new PortOption(CableDisplayName(cable), cable.PortName));
        }

        foreach (var port in SerialPort.GetPortNames().OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            options.Add(new PortOption(port, port));
        }

        // If the current value matches no option, ignoring case, an entry marked as not detected
        // is inserted at the top so the selection survives, e.g. "hex:RT000001" shows as Ross-Tech
        // HEX (RT000001) with that suffix.
        if (!options.Any(o => string.Equals(o.Value, currentValue, StringComparison.OrdinalIgnoreCase)))
        {
            string display;
            // The slices skip the prefix: "vasya:" has 6 characters and "hex:" has 4.
            if (currentValue.StartsWith("vasya:", StringComparison.OrdinalIgnoreCase))
                display = "VasyaDiagnost (" + currentValue[6..] + ") — не обнаружен";
            else if (currentValue.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
                display = "Ross-Tech HEX (" + currentValue[4..] + ") — не обнаружен";
            else
                display = currentValue + " — не обнаружен";
            options.Insert(0, new PortOption(display, currentValue));
        }

        ComPortComboBox.ItemsSource = options;
        // Items display Display, and the selection binds to Value, so SelectedValue carries the
        // port string.
        ComPortComboBox.DisplayMemberPath = nameof(PortOption.Display);
        ComPortComboBox.SelectedValuePath = nameof(PortOption.Value);
        ComPortComboBox.SelectedValue = currentValue;
    }

    /// <summary>
    /// Fields are written in stages. Chunk size, fast read, library path, drivers and mirror flags
    /// are set before the port and baud checks, so a later error returns with those already changed
    /// in SettingsStore.Current but not saved.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse((EepromWriteChunkSizeTextBox.Text ?? "").Trim(), out var eepromChunkSize) || eepromChunkSize <= 0)
        {
            ThemedMessageBox.Show("Некорректный размер блока записи EEPROM.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        SettingsStore.Current.EepromWriteChunkSizeBytes = eepromChunkSize;
        SettingsStore.Current.FastEepromRead = FastEepromReadCheckBox.IsChecked == true;
        var rossTechPath = RossTechLibraryTextBox.Text?.Trim();
        SettingsStore.Current.RossTechLibraryPath = string.IsNullOrWhiteSpace(rossTechPath)
            ? null
            : rossTechPath;
        SettingsStore.Current.UseThirdPartyDrivers = UseThirdPartyDriversCheckBox.IsChecked == true;
        SettingsStore.Current.MirrorPatchIgnoreCompatibility = MirrorPatchIgnoreCompatibilityCheckBox.IsChecked == true;

        // Cable values keep a lowercased prefix and an uppercased serial; anything else must be
        // COM followed by a positive number.
        var rawPort = (ComPortComboBox.SelectedValue as string ?? "").Trim();
        string normalizedPort;
        if (rawPort.StartsWith("vasya:", StringComparison.OrdinalIgnoreCase) ||
            rawPort.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix includes the colon, e.g. "HEX:rt000001" gives "hex:" and serial
            // "rt000001".
            var prefix = rawPort[..(rawPort.IndexOf(':') + 1)].ToLowerInvariant();
            var serial = rawPort[prefix.Length..].Trim();
            // After uppercasing, the serial must be exactly eight letters or digits.
            if (!System.Text.RegularExpressions.Regex.IsMatch(serial.ToUpperInvariant(), @"\A[A-Z0-9]{8}\Z"))
            {
                ThemedMessageBox.Show("Некорректный серийник кабеля. Пример: " + prefix + "RT000001", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // E.g. "HEX: rt000001" is stored as "hex:RT000001".
            normalizedPort = prefix + serial.ToUpperInvariant();
        }
        else
        {
            if (rawPort.Length == 0)
            {
                ThemedMessageBox.Show("Выберите порт.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var normalized = rawPort.ToUpperInvariant();
            // Removes "COM" and parses the rest, e.g. "com5" becomes 5, while "COM0" and "LPT1"
            // are rejected.
            if (!normalized.StartsWith("COM") || !int.TryParse(normalized.Replace("COM", ""), out var p) || p < 1)
            {
                ThemedMessageBox.Show("Некорректный порт. Примеры: COM1, vasya:RT000001 или hex:RT000001", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // ComPortNumber changes only for COM ports; a cable selection leaves the old number in
            // place.
            SettingsStore.Current.ComPortNumber = p;
            normalizedPort = normalized;
        }

        if (!int.TryParse((BaudComboBox.Text ?? "").Trim(), out var b) || b <= 0)
        {
            ThemedMessageBox.Show("Некорректная скорость. Пример: 9600", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (!int.TryParse((ClusterBaudComboBox.Text ?? "").Trim(), out var cb) || cb <= 0)
        {
            ThemedMessageBox.Show("Некорректная скорость приборной панели. Пример: 10400", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        SettingsStore.Current.PortName = normalizedPort;
        SettingsStore.Current.BaudRate = b;
        SettingsStore.Current.ClusterBaudRate = cb;
        SettingsStore.Current.ClusterPersistentSession = ClusterPersistentSessionCheckBox.IsChecked == true;
        SettingsStore.Current.ComfortPersistentSession = ComfortPersistentSessionCheckBox.IsChecked == true;
        SettingsStore.Current.FileLoggingEnabled = FileLoggingEnabledCheckBox.IsChecked == true;
        SettingsStore.Current.StartupLicenseTraceEnabled = StartupLicenseTraceCheckBox.IsChecked == true;
        SettingsStore.Current.AutoUpdate = AutoUpdateCheckBox.IsChecked == true;
        SettingsStore.Current.UseDebugUpdateChannel = DebugUpdateChannelCheckBox.IsChecked == true;

        var logsDir = (LogsDirectoryTextBox.Text ?? "").Trim();
        SettingsStore.Current.LogsDirectory = string.IsNullOrWhiteSpace(logsDir) ? null : logsDir;

        // A missing, invalid or non-positive size falls back to 1,048,576 bytes (1024 KB) instead
        // of stopping the save.
        if (int.TryParse((LogMaxKbTextBox.Text ?? "").Trim(), out var lk) && lk > 0)
        {
            SettingsStore.Current.LogMaxBytes = lk * 1024;
        }
        else
        {
            SettingsStore.Current.LogMaxBytes = 1_048_576;
        }

        // The hash changes only if the user edited the box: empty text clears it, other text
        // stores the hash of the trimmed key.
        if (!_keyIsPlaceholder)
        {
            var keyRaw = HiddenFeatureKeyTextBox.Text.Trim();
            SettingsStore.Current.HiddenFeatureUnlockKeyHash =
                string.IsNullOrWhiteSpace(keyRaw) ? null : HiddenFeatureAccess.ComputeKeyHash(keyRaw);
        }

        var oldLicenseCode = SettingsStore.Current.LicenseCode;
        var licenseCode = LicenseCodeTextBox.Text.Trim();
        var normalizedLicenseCode = string.IsNullOrWhiteSpace(licenseCode) ? null : licenseCode;
        SettingsStore.Current.LicenseCode = normalizedLicenseCode;
        // The codes are compared ordinally after normalizing empty to null; any change clears
        // LicenseManager.StartupResult.
        if (!string.Equals(oldLicenseCode, normalizedLicenseCode, StringComparison.Ordinal))
        {
            LicenseManager.StartupResult = null;
        }

        SettingsStore.Save();
        // The trace records only whether a hidden hash and a license code exist, never their
        // values.
        AppTraceLogger.Trace(
            "SETTINGS",
            "Advanced settings saved. FileLogging={0}; StartupLicenseTrace={1}; HasHiddenHash={2}; HasLicense={3}; ComPort={4}; Baud={5}",
            SettingsStore.Current.FileLoggingEnabled,
            SettingsStore.Current.StartupLicenseTraceEnabled,
            !string.IsNullOrWhiteSpace(SettingsStore.Current.HiddenFeatureUnlockKeyHash),
            !string.IsNullOrWhiteSpace(SettingsStore.Current.LicenseCode),
            SettingsStore.Current.ComPortNumber,
            SettingsStore.Current.BaudRate);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Nothing is written to settings; in-memory changes happen only in Save_Click.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// ToString returns Display, so the item reads correctly anywhere it is rendered as plain text.
    /// </summary>
    private sealed record PortOption(string Display, string Value)
    {
        public override string ToString() => Display;
    }
}
