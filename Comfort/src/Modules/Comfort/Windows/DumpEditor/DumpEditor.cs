/*
 * Builds the row view-models and two small dialogs of a hex dump editor. Each DumpRow covers
 * sixteen bytes starting at its Offset. It formats them as two-digit hex cells plus an ASCII
 * column, and asks a caller-supplied predicate which positions to flag as changed, raising
 * PropertyChanged so bound cells refresh. FindDialog turns the user's text into a byte pattern,
 * read either as hex or as ASCII, and only closes with a true result once that pattern parses.
 * GoToDialog parses an offset in hex or decimal and clamps it into the length given at
 * construction, and both dialogs resolve their text through the same localization lookup with an
 * English fallback.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Comfort.Core.DumpEditor;
using Microsoft.Win32;
using Comfort.Modules.Comfort.Windows.DumpEditor;
using Comfort.UI;

namespace Comfort.Modules.Comfort.Windows.DumpEditor
{
    /// <summary>
    /// One display line of the dump. Every setter raises PropertyChanged only when the value really
    /// differs, so refreshing a row from an unchanged buffer sends no notifications.
    /// </summary>
    public class DumpRow : INotifyPropertyChanged
    {
        /// <summary>
        /// SetOffsetFormat returns early when the format is unchanged, so the constructor's call
        /// raises nothing if Hex is already this field's default value.
        /// </summary>
        private OffsetFormat _format;
        /// <summary>
        /// Hex text of the sixteen cells; an empty string marks a position that lies past the end
        /// of the buffer.
        /// </summary>
        private string _b00 = "", _b01 = "", _b02 = "", _b03 = "", _b04 = "", _b05 = "", _b06 = "", _b07 = "",
                       _b08 = "", _b09 = "", _b0A = "", _b0B = "", _b0C = "", _b0D = "", _b0E = "", _b0F = "";
        private string _ascii = "";
        /// <summary>
        /// Changed-highlight flag for each cell, filled from _isChangedAt during RefreshFromBuffer.
        /// </summary>
        private bool _c00,_c01,_c02,_c03,_c04,_c05,_c06,_c07,_c08,_c09,_c0A,_c0B,_c0C,_c0D,_c0E,_c0F;
        /// <summary>
        /// Receives an absolute buffer position, not a column index; a null predicate is replaced
        /// by one that always returns false.
        /// </summary>
        private readonly Func<int, bool> _isChangedAt;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public int Offset { get; }
        /// <summary>
        /// Any format other than Dec and HexDec falls to the hex-only form. X6 pads to at least six
        /// digits, but a larger offset such as 0x1000000 still prints in full.
        /// </summary>
        public string OffsetDisplay
        {
            get
            {
                return _format switch
                {
                    OffsetFormat.Dec          => $"{Offset}",                    // 123
                    OffsetFormat.HexDec       => $"0x{Offset:X6} ({Offset})",    // 0x00007B (123)
                    _                          => $"0x{Offset:X6}"               // 0x00007B
                };
            }
        }
        /// <summary>
        /// Only OffsetDisplay is announced, because Offset itself never changes after construction.
        /// </summary>
        public void SetOffsetFormat(OffsetFormat format)
        {
            if (_format == format) return;
            _format = format;
            OnPropertyChanged(nameof(OffsetDisplay));
        }

        /// <summary>
        /// The two-digit suffix is the column index, so C0A is the flag for byte Offset + 10.
        /// </summary>
        public bool C00 { get => _c00; set { if (_c00 != value) { _c00 = value; OnPropertyChanged(); } } }
        public bool C01 { get => _c01; set { if (_c01 != value) { _c01 = value; OnPropertyChanged(); } } }
        public bool C02 { get => _c02; set { if (_c02 != value) { _c02 = value; OnPropertyChanged(); } } }
        public bool C03 { get => _c03; set { if (_c03 != value) { _c03 = value; OnPropertyChanged(); } } }
        public bool C04 { get => _c04; set { if (_c04 != value) { _c04 = value; OnPropertyChanged(); } } }
        public bool C05 { get => _c05; set { if (_c05 != value) { _c05 = value; OnPropertyChanged(); } } }
        public bool C06 { get => _c06; set { if (_c06 != value) { _c06 = value; OnPropertyChanged(); } } }
        public bool C07 { get => _c07; set { if (_c07 != value) { _c07 = value; OnPropertyChanged(); } } }
        public bool C08 { get => _c08; set { if (_c08 != value) { _c08 = value; OnPropertyChanged(); } } }
        public bool C09 { get => _c09; set { if (_c09 != value) { _c09 = value; OnPropertyChanged(); } } }
        public bool C0A { get => _c0A; set { if (_c0A != value) { _c0A = value; OnPropertyChanged(); } } }
        public bool C0B { get => _c0B; set { if (_c0B != value) { _c0B = value; OnPropertyChanged(); } } }
        public bool C0C { get => _c0C; set { if (_c0C != value) { _c0C = value; OnPropertyChanged(); } } }
        public bool C0D { get => _c0D; set { if (_c0D != value) { _c0D = value; OnPropertyChanged(); } } }
        public bool C0E { get => _c0E; set { if (_c0E != value) { _c0E = value; OnPropertyChanged(); } } }
        public bool C0F { get => _c0F; set { if (_c0F != value) { _c0F = value; OnPropertyChanged(); } } }

        /// <summary>
        /// B00..B0F hold the cell text for the same column indices as the C flags.
        /// </summary>
        public string B00 { get => _b00; set { if (_b00 != value) { _b00 = value; OnPropertyChanged(); } } }
        public string B01 { get => _b01; set { if (_b01 != value) { _b01 = value; OnPropertyChanged(); } } }
        public string B02 { get => _b02; set { if (_b02 != value) { _b02 = value; OnPropertyChanged(); } } }
        public string B03 { get => _b03; set { if (_b03 != value) { _b03 = value; OnPropertyChanged(); } } }
        public string B04 { get => _b04; set { if (_b04 != value) { _b04 = value; OnPropertyChanged(); } } }
        public string B05 { get => _b05; set { if (_b05 != value) { _b05 = value; OnPropertyChanged(); } } }
        public string B06 { get => _b06; set { if (_b06 != value) { _b06 = value; OnPropertyChanged(); } } }
        public string B07 { get => _b07; set { if (_b07 != value) { _b07 = value; OnPropertyChanged(); } } }
        public string B08 { get => _b08; set { if (_b08 != value) { _b08 = value; OnPropertyChanged(); } } }
        public string B09 { get => _b09; set { if (_b09 != value) { _b09 = value; OnPropertyChanged(); } } }
        public string B0A { get => _b0A; set { if (_b0A != value) { _b0A = value; OnPropertyChanged(); } } }
        public string B0B { get => _b0B; set { if (_b0B != value) { _b0B = value; OnPropertyChanged(); } } }
        public string B0C { get => _b0C; set { if (_b0C != value) { _b0C = value; OnPropertyChanged(); } } }
        public string B0D { get => _b0D; set { if (_b0D != value) { _b0D = value; OnPropertyChanged(); } } }
        public string B0E { get => _b0E; set { if (_b0E != value) { _b0E = value; OnPropertyChanged(); } } }
        public string B0F { get => _b0F; set { if (_b0F != value) { _b0F = value; OnPropertyChanged(); } } }
        public string Ascii { get => _ascii; set { if (_ascii != value) { _ascii = value; OnPropertyChanged(); } } }

        /// <summary>
        /// The buffer is read here but not kept, so a later edit must be pushed into the row by
        /// calling RefreshFromBuffer again with the current buffer.
        /// </summary>
        public DumpRow(int offset, byte[] buffer, Func<int, bool>? isChangedAt)
        {
            Offset = offset;
            _isChangedAt = isChangedAt ?? (_ => false);
            RefreshFromBuffer(buffer);
            // set default format once
            SetOffsetFormat(OffsetFormat.Hex);
        }

        /// <summary>
        /// Rebuilds all sixteen hex cells, the ASCII text and the sixteen flags from the buffer.
        /// For example, Offset 0x10 with a buffer of length 0x14 gives hex text for 0x10..0x13,
        /// while 0x14..0x1F get empty cells and spaces, so Ascii always stays sixteen characters
        /// long.
        /// </summary>
        public void RefreshFromBuffer(byte[] buffer)
        {
            var hx = new string[16];
            var sb = new StringBuilder(16);

            for (int i = 0; i < 16; i++)
            {
                int pos = Offset + i;
                if (pos >= 0 && pos < buffer.Length)
                {
                    byte b = buffer[pos];
                    hx[i] = b.ToString("X2");
                    // Only printable ASCII from 32 to 126 is shown as itself; a byte such as 0x0A
                    // or 0xFF appears as a dot.
                    sb.Append(b >= 32 && b <= 126 ? (char)b : '.');
                }
                else
                {
                    hx[i] = "";
                    sb.Append(' ');
                }
            }

            // Each assignment fires its own notification, so a changed row raises one event per
            // differing cell rather than a single row-wide update.
            B00 = hx[0]; B01 = hx[1]; B02 = hx[2]; B03 = hx[3];
            B04 = hx[4]; B05 = hx[5]; B06 = hx[6]; B07 = hx[7];
            B08 = hx[8]; B09 = hx[9]; B0A = hx[10]; B0B = hx[11];
            B0C = hx[12]; B0D = hx[13]; B0E = hx[14]; B0F = hx[15];
            Ascii = sb.ToString();

            // single place to recompute highlights
            C00 = _isChangedAt(Offset + 0x0);
            // Flags are asked for all sixteen positions, including ones past the buffer end; the
            // predicate alone decides those.
            C01 = _isChangedAt(Offset + 0x1);
            C02 = _isChangedAt(Offset + 0x2);
            C03 = _isChangedAt(Offset + 0x3);
            C04 = _isChangedAt(Offset + 0x4);
            C05 = _isChangedAt(Offset + 0x5);
            C06 = _isChangedAt(Offset + 0x6);
            C07 = _isChangedAt(Offset + 0x7);
            C08 = _isChangedAt(Offset + 0x8);
            C09 = _isChangedAt(Offset + 0x9);
            C0A = _isChangedAt(Offset + 0xA);
            C0B = _isChangedAt(Offset + 0xB);
            C0C = _isChangedAt(Offset + 0xC);
            C0D = _isChangedAt(Offset + 0xD);
            C0E = _isChangedAt(Offset + 0xE);
            C0F = _isChangedAt(Offset + 0xF);
        }
    }

    /// <summary>
    /// Dialog for searching a byte pattern inside the loaded dump.
    /// </summary>
    public partial class FindDialog : Window
    {
        /// <summary>
        /// An indeterminate (null) checkbox state reads as false.
        /// </summary>
        public bool WrapAround
        {
            get => WrapCheck.IsChecked == true;
            set => WrapCheck.IsChecked = value;
        }

        /// <summary>
        /// The radio labels come from localization. Focus goes to the pattern box so the user can
        /// type at once.
        /// </summary>
        public FindDialog()
        {
            InitializeComponent();
            HexRadio.Content = L("dumpEditor.findDialog.hex", "HEX");
            AsciiRadio.Content = L("dumpEditor.findDialog.ascii", "ASCII");
            PatternBox.Focus();
        }

        /// <summary>
        /// Throws InvalidOperationException with a localized message on bad input. Hex is used only
        /// when HexRadio is checked; otherwise the trimmed text is ASCII-encoded, and
        /// Encoding.ASCII turns every non-ASCII character into '?' (0x3F).
        /// </summary>
        public byte[] GetPatternBytes()
        {
            var raw = (PatternBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw))
                throw new InvalidOperationException(L("dumpEditor.find.error.empty_pattern", "Search pattern is empty."));

            if (HexRadio.IsChecked == true)
                return ParseHexPattern(raw);

            return Encoding.ASCII.GetBytes(raw);
        }

        /// <summary>
        /// Keeps only letters and digits, so "DE AD-be:ef" cleans to "DEADbeef" and yields four
        /// bytes. A non-hex letter such as 'G' survives cleaning and is then rejected in its pair.
        /// </summary>
        private static byte[] ParseHexPattern(string s)
        {
            // remove spaces and common separators
            var cleaned = new string(s.Where(c => char.IsLetterOrDigit(c)).ToArray());

            if (cleaned.Length == 0)
                throw new InvalidOperationException(L("dumpEditor.find.error.empty_hex", "HEX pattern is empty."));

            // A single leftover nibble, as in "ABC", is rejected rather than padded.
            if (cleaned.Length % 2 != 0)
                throw new InvalidOperationException(L("dumpEditor.find.error.odd_hex", "HEX pattern must contain an even number of characters."));

            int len = cleaned.Length / 2;
            var bytes = new byte[len];

            for (int i = 0; i < len; i++)
            {
                // Pairs are taken from the start of the cleaned text: "0A1B" gives 0x0A then 0x1B.
                var part = cleaned.Substring(i * 2, 2);
                if (!byte.TryParse(part,
                                   System.Globalization.NumberStyles.HexNumber,
                                   System.Globalization.CultureInfo.InvariantCulture,
                                   out bytes[i]))
                {
                    throw new InvalidOperationException(
                        LF("dumpEditor.find.error.invalid_hex", "Invalid HEX: {0}", part));
                }
            }

            return bytes;
        }

        /// <summary>
        /// The parsed bytes are thrown away here, so the caller must call GetPatternBytes again
        /// after ShowDialog returns true. Any error is shown as a warning and the dialog stays
        /// open.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate early so user sees errors here
                _ = GetPatternBytes();

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this, ex.Message, L("dumpEditor.findDialog.title", "Find"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Closing with false tells the caller to ignore the pattern.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// After lookup, literal backslash sequences in the translation become real line breaks.
        /// "\\r\\n" is replaced first so its "\\n" part is not converted on its own and leave a
        /// stray "\\r".
        /// </summary>
        private static string L(string key, string? fallback = null)
            => Core.Localization.LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", "\n").Replace("\n", Environment.NewLine);

        /// <summary>
        /// Formats with the current UI culture. If the translated template and the arguments do not
        /// match and formatting throws, the unformatted template is returned instead.
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            string s = L(key, fallback);
            try { return string.Format(System.Globalization.CultureInfo.CurrentUICulture, s, args); }
            catch { return s; }
        }
    }
    public partial class GoToDialog : Window
    {
        /// <summary>
        /// Meaningful only after the dialog closes with DialogResult true.
        /// </summary>
        public int Offset { get; private set; }
        /// <summary>
        /// Length of the dump; a negative length passed in is stored as zero.
        /// </summary>
        private readonly int _maxLen;

        public GoToDialog(int maxLen)
        {
            InitializeComponent();
            _maxLen = Math.Max(0, maxLen);

            // Shows the last valid offset in hex and decimal, e.g. maxLen 256 gives "0 .. 0xFF
            // (255)". A zero length shows 0.
            HintText.Text = LF("dumpEditor.gotoDialog.range", "Range: 0 .. 0x{0:X} ({0})", Math.Max(0, _maxLen - 1));
            OffsetBox.Focus();
        }

        /// <summary>
        /// Empty or unparsable input keeps the dialog open with a warning; any parsed value is
        /// clamped and then accepted.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var raw = (OffsetBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                ThemedMessageBox.Show(this, L("dumpEditor.gotoDialog.error.empty", "Enter an offset."),
                    L("dumpEditor.gotoDialog.title", "Go to offset"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParseOffset(raw, out int value))
            {
                ThemedMessageBox.Show(this, L("dumpEditor.gotoDialog.error.invalid", "Invalid offset."),
                    L("dumpEditor.gotoDialog.title", "Go to offset"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Clamp to dump range (safer UX)
            if (_maxLen > 0)
            {
                // Out-of-range values are pulled to the nearest end rather than refused. With
                // length 256, input 0x1000 becomes 255 and "-5" becomes 0.
                if (value < 0) value = 0;
                if (value >= _maxLen) value = _maxLen - 1;
            }
            else
            {
                // With an empty dump, every accepted input becomes offset 0.
                value = 0;
            }

            Offset = value;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A "0x" prefix, or any letter a-f anywhere, selects hex; otherwise the text is read as
        /// signed decimal. So "100" is 100, "1F" is 31, and "0x" alone fails. Hex reads as a signed
        /// 32-bit value, so "FFFFFFFF" yields -1, which the caller then clamps to 0.
        /// </summary>
        private static bool TryParseOffset(string s, out int value)
        {
            value = 0;
            s = s.Trim();

            // allow "0x1234"
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

            // ambiguous "FF" could be hex-like; so we treat A-F as hex if present
            bool containsHexLetters = false;
            foreach (char c in s)
            {
                // Only A-F count as hex letters; other letters fall through to the decimal parse
                // and fail it.
                if ((c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'))
                {
                    containsHexLetters = true;
                    break;
                }
            }

            if (containsHexLetters)
                return int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

            // decimal fallback
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Closing with false leaves Offset at 0.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Same lookup and line-break handling as the FindDialog helper.
        /// </summary>
        private static string L(string key, string? fallback = null)
            => Core.Localization.LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", "\n").Replace("\n", Environment.NewLine);

        /// <summary>
        /// Returns the raw template if formatting throws, so a bad translation cannot crash the
        /// dialog.
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            string s = L(key, fallback);
            try { return string.Format(System.Globalization.CultureInfo.CurrentUICulture, s, args); }
            catch { return s; }
        }
    }
}
