using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Localization;

namespace Comfort.Modules.Comfort.Windows
{
    public partial class EasyCcmByteEditDialog : Window
    {
        /// <summary>
        /// Set while code writes a box, so the TextChanged handlers ignore that change; without it
        /// each box would rewrite the other in an endless chain of events.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Holds the last byte that parsed from either box, updated as the user types, and is set
        /// again from the box contents when OK is pressed.
        /// </summary>
        public byte Value { get; private set; }

        public EasyCcmByteEditDialog(int byteIndex, byte initialValue)
        {
            InitializeComponent();

            Title = LF("easyccm.edit_byte.title", "Edit byte {0}", byteIndex);
            HeaderText.Text = LF("easyccm.edit_byte.header", "Edit byte {0}", byteIndex);
            HintText.Text = L("easyccm.edit_byte.hint", "You can edit the selected coding byte as HEX or binary bits. Both fields stay synchronized.");
            HexLabelText.Text = L("easyccm.edit_byte.hex", "HEX value");
            BinaryLabelText.Text = L("easyccm.edit_byte.binary", "Bit value (BIN)");
            OkButton.Content = L("common.ok", "OK");
            CancelButton.Content = L("common.cancel", "Cancel");

            Value = initialValue;
            // Fills both boxes under the sync guard, so neither TextChanged handler runs on this
            // first fill; the validation state is then set explicitly below.
            SetValueInternal(initialValue);
            UpdateValidationState(isValid: true);
        }

        private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing)
                return;

            // A parsed hex value updates only the binary box, so typing "f" leaves the hex box as
            // typed and the binary box becomes "00001111".
            if (TryParseHex(HexTextBox.Text, out byte value))
            {
                // Binary text is zero-padded to eight digits, so 5 becomes "00000101".
                SetOtherText(value, BinaryTextBox, Convert.ToString(value, 2).PadLeft(8, '0'));
                UpdateValidationState(isValid: true);
                return;
            }

            // An entry that does not parse leaves the binary box and Value at their last good
            // state and only disables OK.
            UpdateValidationState(isValid: false);
        }

        private void BinaryTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing)
                return;

            if (TryParseBinary(BinaryTextBox.Text, out byte value))
            {
                // "X2" gives two uppercase hex digits, so binary "101" becomes "05" while the
                // binary box keeps the text as typed.
                SetOtherText(value, HexTextBox, value.ToString("X2", CultureInfo.InvariantCulture));
                UpdateValidationState(isValid: true);
                return;
            }

            UpdateValidationState(isValid: false);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Hex is read first and the binary box is tried only when hex fails, so when both
            // parse the hex text decides the result.
            if (!TryParseHex(HexTextBox.Text, out byte value) && !TryParseBinary(BinaryTextBox.Text, out value))
            {
                UpdateValidationState(isValid: false);
                return;
            }

            Value = value;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void SetValueInternal(byte value)
        {
            Value = value;
            _syncing = true;
            try
            {
                HexTextBox.Text = value.ToString("X2", CultureInfo.InvariantCulture);
                BinaryTextBox.Text = Convert.ToString(value, 2).PadLeft(8, '0');
            }
            finally
            {
                // The finally block resets the guard even if a text assignment throws, so later
                // edits still sync.
                _syncing = false;
            }
        }

        private void SetOtherText(byte value, TextBox target, string text)
        {
            Value = value;
            _syncing = true;
            try
            {
                target.Text = text;
            }
            finally
            {
                _syncing = false;
            }
        }

        private void UpdateValidationState(bool isValid)
        {
            // OK stays disabled while the box being edited holds an invalid entry, and is enabled
            // again as soon as that box parses.
            OkButton.IsEnabled = isValid;
            ValidationText.Text = isValid
                ? string.Empty
                : L("easyccm.edit_byte.invalid", "Enter a valid HEX or 8-bit BIN value.");
        }

        private static bool TryParseHex(string? text, out byte value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string normalized = text.Trim();
            // The prefix is matched without regard to case, so "0xFF" and "0XFF" both parse as
            // 255; anything above FF fails byte.TryParse.
            if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(2);

            return byte.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseBinary(string? text, out byte value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string normalized = text.Trim();
            // More than eight digits is rejected before parsing, so "000000001" fails even though
            // its value fits in a byte.
            if (normalized.Length > 8)
                return false;

            foreach (char ch in normalized)
            {
                // Only 0 and 1 pass, and with at most eight such digits the largest value is
                // 11111111, which is 255.
                if (ch != '0' && ch != '1')
                    return false;
            }

            try
            {
                value = Convert.ToByte(normalized, 2);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string L(string key, string? fallback = null)
        {
            // Escaped line-break sequences stored as literal backslash text in the translation
            // become real line breaks.
            return LocalizationManager.Instance.T(key, fallback)
                .Replace("\\r\\n", "\r\n")
                .Replace("\\n", "\n")
                .Replace("\n", Environment.NewLine);
        }

        private static string LF(string key, string fallback, params object[] args)
        {
            string text = L(key, fallback);
            try
            {
                // If the translated text has a malformed placeholder, string.Format throws and the
                // unformatted text is shown instead, so the title reads "Edit byte {0}" literally.
                return string.Format(CultureInfo.CurrentUICulture, text, args);
            }
            catch
            {
                return text;
            }
        }
    }
}
