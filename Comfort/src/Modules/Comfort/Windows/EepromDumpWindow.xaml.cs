using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Localization;
using Comfort.Core.Kw1281;
using System.ComponentModel;

namespace Comfort.Modules.Comfort.Windows
{
    public partial class EepromDumpWindow : Window, INotifyPropertyChanged
    {
        private bool _autoRead;
        private bool _isBusy;

        public event Action<string>? LogRequested;

        public string Family { get; }
        public string LogsDir { get; }
        public string Port { get; set; } = ConnectionSettings.Port;
        public int Baud { get; set; } = ConnectionSettings.Baud;
        public string ControllerAddress { get; set; } = "46";

        private string _statusText = string.Empty;
        private string _dumpText = "";
        private string _dumpFilePath = "";

        public EepromDumpWindow(string family, string logsDir, bool autoRead = false)
        {
            InitializeComponent();
            DataContext = this;

            // Family is normalized once here, so GetRange and ReadAsync always get the same form.
            Family = EepromDumpReader.NormalizeFamily(family);
            LogsDir = logsDir;
            _autoRead = autoRead;

            // Creating a directory that already exists does nothing; an invalid logsDir throws
            // from the constructor.
            Directory.CreateDirectory(LogsDir);
            StatusText = L("eepromDump.status.ready", "Ready.");
            UpdateLabels();

            LocalizationManager.Instance.LanguageChanged += LocalizationManager_LanguageChanged;

            // LocalizationManager.Instance outlives this window. Unsubscribing here stops it from
            // holding the window and raising events on it after close.
            Closed += (_, _) =>
            {
                LocalizationManager.Instance.LanguageChanged -= LocalizationManager_LanguageChanged;
            };

            Loaded += async (_, _) =>
            {
                if (_autoRead)
                    await ReadEepromAsync();
            };
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(); }
        }

        public string DumpText
        {
            get => _dumpText;
            set { _dumpText = value; OnPropertyChanged(); }
        }

        public string DumpFilePath
        {
            get => _dumpFilePath;
            set { _dumpFilePath = value; OnPropertyChanged(); }
        }

        public string FamilyLabel => Family;
        public string PortLabel => Port;
        public string AddressLabel => ControllerAddress;
        public string BaudLabel => Baud.ToString(CultureInfo.InvariantCulture);

        public string WindowTitle => L("eepromDump.title", "EEPROM dump");
        public string FamilyCaption => L("eepromDump.family", "Family:");
        public string PortCaption => L("eepromDump.port", "Port:");
        public string AddressCaption => L("eepromDump.addr", "Address:");
        public string BaudCaption => L("eepromDump.baud", "Baud:");
        public string ReadCaption => L("eepromDump.read", "Read");
        public string CopyCaption => L("eepromDump.copy", "Copy");
        public string OpenDumpCaption => L("eepromDump.openDump", "Open dump");

        private void UpdateLabels()
        {
            OnPropertyChanged(nameof(FamilyLabel));
            OnPropertyChanged(nameof(PortLabel));
            OnPropertyChanged(nameof(AddressLabel));
            OnPropertyChanged(nameof(BaudLabel));
        }

        private void LocalizationManager_LanguageChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(FamilyCaption));
            OnPropertyChanged(nameof(PortCaption));
            OnPropertyChanged(nameof(AddressCaption));
            OnPropertyChanged(nameof(BaudCaption));
            OnPropertyChanged(nameof(ReadCaption));
            OnPropertyChanged(nameof(CopyCaption));
            OnPropertyChanged(nameof(OpenDumpCaption));
        }

        private async void Read_Click(object sender, RoutedEventArgs e)
        {
            await ReadEepromAsync();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can fail while another process holds the clipboard; that case
                // is reported in the status and logged.
                System.Windows.Clipboard.SetText(DumpText ?? "");
                StatusText = L("eepromDump.status.copy_ok", "Copied to clipboard.");
            }
            catch (Exception ex)
            {
                StatusText = L("eepromDump.status.copy_error", "Copy failed.");
                Log($"[Copy] {ex}");
            }
        }

        private void OpenDump_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!File.Exists(DumpFilePath))
                {
                    StatusText = L("eepromDump.status.dump_not_found", "Dump file not found yet.");
                    return;
                }
                // UseShellExecute must be true to open the file in its associated application; on
                // .NET Core and later it defaults to false, and the start would then fail.
                Process.Start(new ProcessStartInfo
                {
                    FileName = DumpFilePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusText = L("eepromDump.status.open_error", "Open failed.");
                Log($"[OpenDump] {ex}");
            }
        }

        private async Task ReadEepromAsync()
        {
            // Both the Read button and the auto-read on Loaded land here; this flag keeps a second
            // read from starting while one is running. The button's IsBusy trigger alone would not
            // stop the Loaded path.
            if (IsBusy) return;
            IsBusy = true;

            try
            {
                // Port, Baud and ControllerAddress have setters that raise no notification, so the
                // labels are refreshed here to show the values this read actually uses.
                UpdateLabels();

                var (start, length) = EepromDumpReader.GetRange(Family);
                StatusText = LF("eepromDump.status.reading", "Reading EEPROM... (start={0}, len={1})", start, length);

                // The parse result is ignored: an empty or non-numeric address leaves address at
                // 0. The text is read as decimal, so "46" becomes 46.
                int.TryParse(ControllerAddress?.Trim(), out var address);

                var result = await EepromDumpReader.ReadAsync(
                    Family,
                    LogsDir,
                    address,
                    Port,
                    Baud,
                    Log,
                    default(CancellationToken));

                // The path is taken before the outcome is checked, so Open dump can still reach a
                // file written by a failed read. OpenDump_Click checks that the file exists.
                DumpFilePath = result.FilePath;

                switch (result.Outcome)
                {
                    case EepromDumpOutcome.Ok:
                        // DumpText changes only on success; any other outcome keeps the previous
                        // dump visible.
                        DumpText = result.Text;
                        StatusText = LF("eepromDump.status.ok_bytes", "OK. Bytes: {0}", result.ByteCount);
                        break;

                    case EepromDumpOutcome.Failed:
                        StatusText = LF("eepromDump.status.dump_failed", "Dump failed. ExitCode={0}", -1);
                        break;

                    case EepromDumpOutcome.FileNotCreated:
                        StatusText = L("eepromDump.status.file_not_created", "Dump command finished, but file was not created.");
                        break;

                    default:
                        StatusText = L("eepromDump.status.read_error", "Error while reading EEPROM.");
                        break;
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void Log(string msg)
        {
            // With no LogRequested subscriber, messages are dropped.
            LogRequested?.Invoke(msg);
        }

        /// <summary>
        /// Literal "\\r\\n" is replaced before "\\n"; in the reverse order the "\\n" inside
        /// "\\r\\n" would be consumed first and leave a stray "\\r" in front of the line break.
        /// </summary>
        private static string L(string key, string? fallback = null)
            => LocalizationManager.Instance.T(key, fallback)
                .Replace("\\r\\n", "\r\n")
                .Replace("\\n", "\n")
                .Replace("\n", Environment.NewLine);

        /// <summary>
        /// A translation whose placeholders don't match the arguments makes string.Format throw;
        /// the raw pattern is shown instead so a bad translation never breaks the status line.
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            var pattern = L(key, fallback);
            try { return string.Format(CultureInfo.CurrentUICulture, pattern, args); }
            catch { return pattern; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
