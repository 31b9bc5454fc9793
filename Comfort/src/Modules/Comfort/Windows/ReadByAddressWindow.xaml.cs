/*
 * Lets the user read or write single EEPROM bytes by controller and address, in a grid of nine
 * RowVm rows that each hold a controller label, an address text, a hex value and eight bit strings
 * kept in sync with that value. A row's Read and Write commands call back into ReadRowAsync and
 * WriteRowAsync on the window. These validate the row, set the window-wide _busy flag so only one
 * operation runs at a time across all rows, and send DumpEeprom or WriteEeprom commands through a
 * session lease from ComfortSessionLease. A dump lands in a temporary file that is read back and
 * then deleted. Results go to StatusLine and to LogRequested subscribers. The constructor fills
 * both option lists before it creates the rows, because each new row takes the first entry of each
 * list as its default.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.Core.Settings;
using Comfort.UI;

namespace Comfort.Modules.Comfort.Windows
{
    public partial class ReadByAddressWindow : Window, INotifyPropertyChanged
    {
        private readonly string _family;
        private readonly bool _debugMode;
        /// <summary>
        /// May be null when the caller passes none; it is only handed to
        /// CcmDoorModules.MayBePresent.
        /// </summary>
        private readonly IReadOnlyList<CcmDoorModule> _doorModules;
        private readonly string? _forcedFamily;

        private readonly string _logsDir;

        /// <summary>
        /// Passed to ComfortSessionLease.AcquireAsync on every read and write; the lease's IsOwned
        /// tells whether that call used this session or its own.
        /// </summary>
        private readonly Kw1281Session? _sharedSession;

        /// <summary>
        /// Shared by all rows: while one read or write is running, any other row's request returns
        /// at once without a status message.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Receives every log line from Log; exceptions thrown by subscribers are swallowed there.
        /// </summary>
        public event Action<string>? LogRequested;

        /// <summary>
        /// Label texts shown to the user; TryParseControllerAddress later recovers the numeric
        /// address from the selected label.
        /// </summary>
        public ObservableCollection<string> ControllerOptions { get; } = new();
        public ObservableCollection<string> AddressOptions { get; } = new();

        public string StatusLine
        {
            get => _statusLine;
            set { _statusLine = value; OnPropertyChanged(nameof(StatusLine)); }
        }

        /// <summary>
        /// Computed on every get and never announced through PropertyChanged, so a binding reads it
        /// only when it first binds.
        /// </summary>
        public string FooterText => LocalizationManager.Instance.T("readByAddress.footer");

        public ObservableCollection<RowVm> Rows { get; } = new();

        private string _statusLine = "";

        public ReadByAddressWindow(
            string family,
            bool debugMode,
            string? forcedFamily = null,
            string? logsDir = null,
            Kw1281Session? sharedSession = null,
            IReadOnlyList<CcmDoorModule>? doorModules = null)
        {
            InitializeComponent();
            // The XAML binds directly to this window's properties, including Rows and the option
            // lists.
            DataContext = this;

            // A null family becomes an empty string, which matches neither family branch in
            // FillAddressOptions.
            _family = family ?? "";
            _debugMode = debugMode;
            _doorModules = doorModules;
            _forcedFamily = forcedFamily;
            _sharedSession = sharedSession;

            // A blank argument falls back to the settings value, and then to a logs folder under
            // the application base directory.
            _logsDir = string.IsNullOrWhiteSpace(logsDir)
                ? SettingsStore.Current.LogsDirectory ?? Path.Combine(AppContext.BaseDirectory, "logs")
                : logsDir;
            // Errors while creating the folder are ignored so the window still opens.
            try { Directory.CreateDirectory(_logsDir); } catch { }

            // The family is resolved once for the address list; reads and writes resolve it again
            // on each call.
            var effFamily = GetEffectiveFamily();

            // The options must exist before the rows below, since each RowVm copies the first
            // entry as its default selection.
            FillControllerOptions();
            FillAddressOptions(effFamily);

            // 9 строчек
            for (int i = 0; i < 9; i++)
                Rows.Add(new RowVm(this));

            StatusLine = LocalizationManager.Instance.T("readByAddress.status.ready");
        }

        /// <summary>
        /// The first controller label is always added; each door label is added only when
        /// AddDoorOption allows it, so the list has between one and five entries.
        /// </summary>
        private void FillControllerOptions()
        {
            ControllerOptions.Clear();
            ControllerOptions.Add(LocalizationManager.Instance.T("readByAddress.controller46"));
            AddDoorOption(CcmCodingUnit.DoorFrontLeft, LocalizationManager.Instance.T("readByAddress.controller42"));
            AddDoorOption(CcmCodingUnit.DoorFrontRight, LocalizationManager.Instance.T("readByAddress.controller52"));
            AddDoorOption(CcmCodingUnit.DoorRearLeft, LocalizationManager.Instance.T("readByAddress.controller62"));
            AddDoorOption(CcmCodingUnit.DoorRearRight, LocalizationManager.Instance.T("readByAddress.controller72"));
        }

        private void AddDoorOption(CcmCodingUnit door, string label)
        {
            // In debug mode all four door labels are offered whether or not the module list
            // reports them.
            if (_debugMode || CcmDoorModules.MayBePresent(_doorModules, door))
                ControllerOptions.Add(label);
        }

        // раскладки адресов.
        private void FillAddressOptions(string fam)
        {
            // Example: family "1J0" adds the 18 addresses 4280 to 4297, and any other family adds
            // only the known ones. The SortedSet removes addresses that appear in both sources and
            // keeps the list ascending.
            AddressOptions.Clear();

            // off: 1J0 = 4280-4297, 1C0 = 4352-4372 (+ базовые known)
            var baseAddrs = new SortedSet<int>();

            if (string.Equals(fam, "1J0", StringComparison.OrdinalIgnoreCase))
            {
                for (int a = 4280; a <= 4297; a++) baseAddrs.Add(a);
            }
            else if (string.Equals(fam, "1C0", StringComparison.OrdinalIgnoreCase))
            {
                for (int a = 4352; a <= 4372; a++) baseAddrs.Add(a);
            }

            foreach (var a in MirrorFoldHelper.GetKnownAddresses(fam)) baseAddrs.Add(a);

            // Pads to five digits, so 4280 becomes "04280" and 42 becomes "00042". Without a 0x
            // prefix these are parsed back as decimal, and leading zeros do not change the value.
            foreach (var a in baseAddrs)
                AddressOptions.Add(a.ToString("00000", CultureInfo.InvariantCulture));
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Only the flag and the progress bar change here; callers set the status text themselves.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            if (busy)
            {
                StatusProgress.Visibility = Visibility.Visible;
                // The bar is switched off before it is switched on so the indeterminate animation
                // is applied again even if the bar was left in that state.
                StatusProgress.IsIndeterminate = false;
                StatusProgress.IsIndeterminate = true;
            }
            else
            {
                StatusProgress.IsIndeterminate = false;
                StatusProgress.Visibility = Visibility.Collapsed;
            }
        }

        internal async Task ReadRowAsync(RowVm row)
        {
            // Validation runs before SetBusy, so a rejected row only changes the status line and
            // never shows the progress bar.
            if (_busy) return;

            if (!TryParseControllerAddress(row.SelectedControllerText, out var controllerAddress))
            {
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.badController");
                return;
            }

            if (string.IsNullOrWhiteSpace(row.SelectedEepromAddressText))
            {
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.noAddress");
                return;
            }

            if (!TryParseEepromAddress(row.SelectedEepromAddressText, out var addr))
            {
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.badEepromAddress");
                return;
            }

            var fam = GetEffectiveFamily();

            SetBusy(true);
            StatusLine = LocalizationManager.Instance.T("readByAddress.status.reading") + $" {controllerAddress}:{addr}";

            try
            {
                // NormalizeReadSpan currently gives (addr, 1), so exactly one byte is dumped.
                var (readAddr, readLen) = NormalizeReadSpan(fam, addr);
                var data = await DumpEepromAsync(controllerAddress, readAddr, readLen);

                // An empty result is turned into an exception so the catch below reports it in the
                // same way as a transport failure.
                if (data.Length == 0)
                    throw new Exception("DumpEeprom returned empty data");

                // triplet for 1C0: rba чаще нужно просто отобразить один из трёх,
                if (string.Equals(fam, "1C0", StringComparison.OrdinalIgnoreCase) && data.Length >= 3)
                {
                    // если мирроринг включен/неодинаково — покажем 3 байта в логе
                    if (data[0] != data[1] || data[0] != data[2])
                        Log($"[WARN] triplet mismatch at {readAddr}: {data[0]:X2} {data[1]:X2} {data[2]:X2} (using first)");
                }

                // Only the first byte is shown. Setting ValueHex runs the row's setter, which also
                // updates the eight bit properties.
                row.ValueHex = data[0].ToString("X2", CultureInfo.InvariantCulture);
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.ready");
                Log($"Read EEPROM ctrl={controllerAddress} addr={addr} (span {readAddr}+{readLen}) => 0x{data[0]:X2}");
            }
            catch (Exception ex)
            {
                // Any failure is reported here, including a missing dump file and a lease that
                // cannot be acquired; the row keeps its previous value.
                StatusLine = ex.Message;
                Log("Read error: " + ex.Message);
            }
            finally
            {
                // Clears the busy flag on every path, so a failed read does not block later
                // requests.
                SetBusy(false);
            }
        }

        internal async Task WriteRowAsync(RowVm row)
        {
            if (_busy) return;

            if (!TryParseControllerAddress(row.SelectedControllerText, out var controllerAddress))
            {
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.badController");
                return;
            }

            if (string.IsNullOrWhiteSpace(row.SelectedEepromAddressText))
            {
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.noAddress");
                return;
            }

            if (!TryParseEepromAddress(row.SelectedEepromAddressText, out var addr))
            {
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.badEepromAddress");
                return;
            }

            // The value is parsed before the confirmation dialog, so the dialog always shows a
            // valid byte, e.g. text "0x1FF" is cut to "1F" and confirmed as 1F.
            if (!RowVm.TryParseHexByte(row.ValueHex, out var value))
            {
                StatusLine = LocalizationManager.Instance.T("readByAddress.status.badHex");
                return;
            }

            var fam = GetEffectiveFamily();

            // The format arguments are value, address and controller, in that order, for the
            // localized text.
            var confirm = ThemedMessageBox.Show(this,
                string.Format(
                    LocalizationManager.Instance.T("readByAddress.msg.confirmWrite.bodyWithController"),
                    value.ToString("X2", CultureInfo.InvariantCulture),
                    addr.ToString(CultureInfo.InvariantCulture),
                    controllerAddress.ToString(CultureInfo.InvariantCulture)),
                LocalizationManager.Instance.T("readByAddress.msg.confirmWrite.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes ends the call before the busy flag is set and before
            // anything is written.
            if (confirm != MessageBoxResult.Yes)
                return;

            SetBusy(true);
            StatusLine = LocalizationManager.Instance.T("readByAddress.status.writing") + $" {controllerAddress}:{addr}";

            try
            {
                // The addresses are written one after another. A failure stops the remaining
                // writes, and the ones already done are not undone.
                var addrs = NormalizeWriteAddrs(fam, addr);

                foreach (var a in addrs)
                {
                    await WriteEepromAsync(controllerAddress, a, value);
                    Log($"Write EEPROM ctrl={controllerAddress} addr={a} <= 0x{value:X2}");
                }

                StatusLine = LocalizationManager.Instance.T("readByAddress.status.ready");
            }
            catch (Exception ex)
            {
                StatusLine = ex.Message;
                Log("Write error: " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The forced family applies only in debug mode and only when it is not blank; otherwise
        /// the constructor's family is used.
        /// </summary>
        private string GetEffectiveFamily()
        {
            var fam = _family;
            if (_debugMode && !string.IsNullOrWhiteSpace(_forcedFamily))
                fam = _forcedFamily!;
            return fam;
        }

        /// <summary>
        /// Returns the requested address unchanged with a length of 1, whatever the family.
        /// </summary>
        private static (int addr, int len) NormalizeReadSpan(string fam, int addr)
        {
            return (addr, 1);
        }


        /// <summary>
        /// Returns a one-element array holding the requested address, whatever the family.
        /// </summary>
        private static int[] NormalizeWriteAddrs(string fam, int addr)
        {
            return new[] { addr };
        }

        /// <summary>
        /// Tries a number in parentheses first, so a label such as "Door (42)" gives 42. Otherwise
        /// the whole text is parsed, so "0x46" gives 70. Only 1 to 255 is accepted. If a number in
        /// parentheses is found but lies outside that range, the call fails without trying the
        /// whole text.
        /// </summary>
        private static bool TryParseControllerAddress(string text, out int address)
        {
            address = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();

            var m = Regex.Match(text, @"\((\d+)\)");
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out address))
                return address is > 0 and <= 255;

            if (TryParseFlexibleInt(text, out address))
                return address is > 0 and <= 255;

            return false;
        }

        /// <summary>
        /// Accepts the decimal or 0x-hex forms handled by TryParseFlexibleInt, limited to 0 through
        /// 65535, so "04290" gives 4290 and "0x10C2" gives 4290.
        /// </summary>
        private static bool TryParseEepromAddress(string text, out int address)
        {
            address = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();

            if (TryParseFlexibleInt(text, out address))
                return address is >= 0 and <= 65535;

            return false;
        }

        private static bool TryParseFlexibleInt(string text, out int value)
        {
            value = 0;

            // A bare "0x" leaves an empty string, which fails to parse. HexNumber allows no sign,
            // so "0x-1" also fails.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            }

            // десятичное
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        private async Task<byte[]> DumpEepromAsync(int controllerAddress, int start, int length)
        {
            // The GUID in the name keeps two dumps of the same span from sharing a file.
            var tempBinPath = Path.Combine(Path.GetTempPath(),
                $"rba_{controllerAddress}_{start}_{length}_{Guid.NewGuid():N}.bin");

            try
            {
                // The lease is declared inside the try block, so it is disposed when the block
                // exits, before the finally block deletes the file.
                using var lease = await ComfortSessionLease.AcquireAsync(_sharedSession!, controllerAddress);
                var who = lease.IsOwned ? "own" : "shared";
                Log($"Run ({who} session, {controllerAddress}): " +
                    $"DumpEeprom {start} {length} \"{tempBinPath}\"");
                // The command is expected to write the dump to the quoted path; the existence
                // check below turns a silent failure into a FileNotFoundException.
                await lease.Session.RunCommandAsync(
                    $"DumpEeprom {start} {length} \"{tempBinPath}\"");

                if (!File.Exists(tempBinPath))
                    throw new FileNotFoundException("Dump file not created", tempBinPath);

                return await File.ReadAllBytesAsync(tempBinPath);
            }
            finally
            {
                // The file is deleted on success and on failure alike; deletion errors are ignored
                // because the bytes have already been read or the call is failing anyway.
                try { File.Delete(tempBinPath); } catch { }
            }
        }


        /// <summary>
        /// Each call takes its own lease, so a multi-address write acquires and releases one lease
        /// per address.
        /// </summary>
        private async Task WriteEepromAsync(int controllerAddress, int addr, byte value)
        {
            using var lease = await ComfortSessionLease.AcquireAsync(_sharedSession!, controllerAddress);
            var who = lease.IsOwned ? "own" : "shared";
            Log($"Run ({who} session, {controllerAddress}): " +
                $"WriteEeprom {addr} {value}");
            // The byte is written in decimal in the command, so a value of 0x1F is sent as 31.
            await lease.Session.RunCommandAsync($"WriteEeprom {addr} {value}");
        }

        /// <summary>
        /// Logging never throws, so a failing subscriber cannot break a read or write that is in
        /// progress.
        /// </summary>
        private void Log(string message)
        {
            try { LogRequested?.Invoke(message); } catch { }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// One grid row. ValueHex and the bit properties B7 to B0 mirror the same byte, and
        /// _syncing stops an update on one side from echoing back to the other.
        /// </summary>
        public sealed class RowVm : INotifyPropertyChanged
        {
            private readonly ReadByAddressWindow _owner;

            private string _selectedControllerText = "";
            private string _selectedEepromAddressText = "";

            /// <summary>
            /// Starts as "00", which the constructor parses so all eight bits begin as "0".
            /// </summary>
            private string _valueHex = "00";
            private bool _syncing;

            /// <summary>
            /// Updated only from valid hex text or from the bits, so it holds the last good byte.
            /// </summary>
            private byte _byteValue; // внутреннее значение

            /// <summary>
            /// Bits are strings so they can bind directly to text; each one holds only "0" or "1".
            /// </summary>
            private string _b7 = "0", _b6 = "0", _b5 = "0", _b4 = "0", _b3 = "0", _b2 = "0", _b1 = "0", _b0 = "0";

            public RowVm(ReadByAddressWindow owner)
            {
                _owner = owner;

                // The rows take the window's current first options, so they must be created after
                // FillControllerOptions and FillAddressOptions have run.
                if (_owner.ControllerOptions.Count > 0) SelectedControllerText = _owner.ControllerOptions[0];
                if (_owner.AddressOptions.Count > 0) SelectedEepromAddressText = _owner.AddressOptions[0];

                // The commands call back into the owning window, so the busy check and validation
                // there apply to every row.
                ReadCommand = new AsyncRelayCommand(() => _owner.ReadRowAsync(this));
                WriteCommand = new AsyncRelayCommand(() => _owner.WriteRowAsync(this));

                if (TryParseHexByte(ValueHex, out var b))
                    _byteValue = b;

                ApplyBitsFromByte(_byteValue);
            }

            public string SelectedControllerText
            {
                get => _selectedControllerText;
                set { _selectedControllerText = value ?? ""; OnPropertyChanged(nameof(SelectedControllerText)); }
            }

            public string SelectedEepromAddressText
            {
                get => _selectedEepromAddressText;
                set { _selectedEepromAddressText = value ?? ""; OnPropertyChanged(nameof(SelectedEepromAddressText)); }
            }

            public string ValueHex
            {
                get => _valueHex;
                set
                {
                    // Text is trimmed before comparing, so " A5" and "A5" count as the same value
                    // and raise no change.
                    var v = (value ?? "").Trim();
                    if (_valueHex == v) return;
                    _valueHex = v;
                    OnPropertyChanged(nameof(ValueHex));

                    // While the bits are rebuilding ValueHex, the new text is stored but not
                    // parsed again.
                    if (_syncing) return;

                    // Text that does not parse is kept as typed, and the bits keep their previous
                    // state. Example: "A5" sets the bits to 1,0,1,0,0,1,0,1 from B7 down to B0.
                    if (TryParseHexByte(_valueHex, out var b))
                    {
                        _byteValue = b;
                        _syncing = true;
                        try { ApplyBitsFromByte(_byteValue); }
                        finally { _syncing = false; }
                    }
                }
            }

            // ---------------- BIT SYNC ----------------

            private void SetBitString(int bit, string value)
            {
                // Any value other than "1" is stored as "0" before the comparison below.
                var normalized = NormalizeBit(value);

                bool changed = false;

                switch (bit)
                {
                    case 7: if (_b7 != normalized) { _b7 = normalized; changed = true; OnPropertyChanged(nameof(B7)); } break;
                    case 6: if (_b6 != normalized) { _b6 = normalized; changed = true; OnPropertyChanged(nameof(B6)); } break;
                    case 5: if (_b5 != normalized) { _b5 = normalized; changed = true; OnPropertyChanged(nameof(B5)); } break;
                    case 4: if (_b4 != normalized) { _b4 = normalized; changed = true; OnPropertyChanged(nameof(B4)); } break;
                    case 3: if (_b3 != normalized) { _b3 = normalized; changed = true; OnPropertyChanged(nameof(B3)); } break;
                    case 2: if (_b2 != normalized) { _b2 = normalized; changed = true; OnPropertyChanged(nameof(B2)); } break;
                    case 1: if (_b1 != normalized) { _b1 = normalized; changed = true; OnPropertyChanged(nameof(B1)); } break;
                    case 0: if (_b0 != normalized) { _b0 = normalized; changed = true; OnPropertyChanged(nameof(B0)); } break;
                }

                // An unchanged bit raises nothing and leaves ValueHex alone.
                if (!changed) return;

                if (_syncing) return;

                // Example: with the byte at 0xA4, setting B0 to "1" rebuilds it as 0xA5.
                _byteValue = BuildByteFromBits();

                _syncing = true;
                try
                {
                    // The field is written directly instead of through the ValueHex setter, so the
                    // bits are not parsed and rewritten from the text they just produced.
                    _valueHex = _byteValue.ToString("X2", CultureInfo.InvariantCulture);
                    OnPropertyChanged(nameof(ValueHex));
                }
                finally
                {
                    _syncing = false;
                }
            }

            /// <summary>
            /// Maps everything except a trimmed "1" to "0", including null, empty, "2" and "true".
            /// </summary>
            private static string NormalizeBit(string s)
            {
                // должны быть только 0/1.
                s = (s ?? "").Trim();
                if (s == "1") return "1";
                if (s == "0") return "0";
                if (string.IsNullOrEmpty(s)) return "0";
                return "0";
            }

            /// <summary>
            /// Writes the fields directly and raises a change for all eight bits, even for those
            /// whose value did not change.
            /// </summary>
            private void ApplyBitsFromByte(byte b)
            {
                _b7 = ((b >> 7) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B7));
                _b6 = ((b >> 6) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B6));
                _b5 = ((b >> 5) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B5));
                _b4 = ((b >> 4) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B4));
                _b3 = ((b >> 3) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B3));
                _b2 = ((b >> 2) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B2));
                _b1 = ((b >> 1) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B1));
                _b0 = ((b >> 0) & 1) == 1 ? "1" : "0"; OnPropertyChanged(nameof(B0));
            }

            /// <summary>
            /// Combines the eight strings with B7 as the high bit, so
            /// "1","0","1","0","0","1","0","1" gives 0xA5.
            /// </summary>
            private byte BuildByteFromBits()
            {
                byte v = 0;
                if (_b7 == "1") v |= 1 << 7;
                if (_b6 == "1") v |= 1 << 6;
                if (_b5 == "1") v |= 1 << 5;
                if (_b4 == "1") v |= 1 << 4;
                if (_b3 == "1") v |= 1 << 3;
                if (_b2 == "1") v |= 1 << 2;
                if (_b1 == "1") v |= 1 << 1;
                if (_b0 == "1") v |= 1 << 0;
                return v;
            }

            public string B7 { get => _b7; set => SetBitString(7, value); }
            public string B6 { get => _b6; set => SetBitString(6, value); }
            public string B5 { get => _b5; set => SetBitString(5, value); }
            public string B4 { get => _b4; set => SetBitString(4, value); }
            public string B3 { get => _b3; set => SetBitString(3, value); }
            public string B2 { get => _b2; set => SetBitString(2, value); }
            public string B1 { get => _b1; set => SetBitString(1, value); }
            public string B0 { get => _b0; set => SetBitString(0, value); }

            public ICommand ReadCommand { get; }
            public ICommand WriteCommand { get; }

            // static helper
            internal static bool TryParseHexByte(string s, out byte value)
            {
                // An optional 0x prefix is removed and only the first two characters are kept, so
                // "0x1FF" becomes "1F", which is 31. Blank text or a non-hex digit fails, with
                // value left at 0.
                value = 0;
                if (string.IsNullOrWhiteSpace(s)) return false;
                s = s.Trim();

                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    s = s.Substring(2);

                if (s.Length > 2) s = s.Substring(0, 2);

                return byte.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Wraps a Task-returning delegate. _isExecuting blocks a second run of the same command
        /// until the first has finished.
        /// </summary>
        private sealed class AsyncRelayCommand : ICommand
        {
            private readonly Func<Task> _execute;
            private bool _isExecuting;

            public AsyncRelayCommand(Func<Task> execute) => _execute = execute;

            public bool CanExecute(object? parameter) => !_isExecuting;

            public async void Execute(object? parameter)
            {
                if (_isExecuting) return;
                try
                {
                    _isExecuting = true;
                    // InvalidateRequerySuggested makes WPF call CanExecute again, so the bound
                    // button disables while the task runs and re-enables when it ends.
                    CommandManager.InvalidateRequerySuggested();
                    await _execute();
                }
                finally
                {
                    _isExecuting = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            }

            /// <summary>
            /// Change notifications come from CommandManager.RequerySuggested rather than from a
            /// private event, which is why Execute invalidates the requery state.
            /// </summary>
            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
