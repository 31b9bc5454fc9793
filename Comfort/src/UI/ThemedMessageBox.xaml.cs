/*
 * A modal message dialog that returns MessageBox results through themed, localized buttons. The
 * constructor turns escaped newlines into real ones, caps the window size to the screen's work
 * area, and labels up to three buttons from the MessageBoxButton style. Each click handler records
 * a result in _result and closes the window. Show then returns that result, or a style-dependent
 * default when the window was closed another way.
 */
using System.Windows;
using Comfort.Core.Localization;

namespace Comfort.UI
{
    /// <summary>
    /// Themed replacement for <see cref="MessageBox"/>.
    /// The owner is used when provided.
    /// </summary>
    public sealed partial class ThemedMessageBox : Window
    {
        private MessageBoxResult _result = MessageBoxResult.None;
        private readonly MessageBoxButton _buttons;

        private ThemedMessageBox(string text, string title, MessageBoxButton buttons)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = UnescapeNewlines(text);
            _buttons = buttons;

            // Cap the window at 85% of the work area so long messages scroll
            // instead of growing past the screen.
            var work = SystemParameters.WorkArea;
            // For example, a 1920x1040 work area gives MaxWidth 1632 and MaxHeight 884, while a
            // 500-wide area gives 425, which is raised to the 460 floor. The scroll area gets
            // MaxHeight minus 100, which is 784 in the first case.
            MaxWidth = System.Math.Max(460, work.Width * 0.85);
            MaxHeight = System.Math.Max(300, work.Height * 0.85);
            MessageScroll.MaxHeight = MaxHeight - 100;

            // Localized labels, with English fallbacks when a key is missing.
            string loc_ok = LocalizationManager.Instance.T("common.ok", "OK");
            string loc_cancel = LocalizationManager.Instance.T("common.cancel", "Cancel");
            string loc_yes = LocalizationManager.Instance.T("common.yes", "Yes");
            string loc_no = LocalizationManager.Instance.T("common.no", "No");

            switch (buttons)
            {
                case MessageBoxButton.YesNo:
                    PrimaryButton.Content = loc_yes;
                    SecondaryButton.Content = loc_no;
                    SecondaryButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    PrimaryButton.Content = loc_yes;
                    SecondaryButton.Content = loc_no;
                    SecondaryButton.Visibility = Visibility.Visible;
                    TertiaryButton.Content = loc_cancel;
                    TertiaryButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    PrimaryButton.Content = loc_ok;
                    SecondaryButton.Content = loc_cancel;
                    SecondaryButton.Visibility = Visibility.Visible;
                    break;
                // MessageBoxButton.OK, and any other value, shows the primary button alone with
                // its margin cleared.
                default:
                    PrimaryButton.Content = loc_ok;
                    SecondaryButton.Visibility = Visibility.Collapsed;
                    PrimaryButton.Margin = new Thickness(0);
                    break;
            }
        }

        /// <summary>
        /// Handles both literal backslash sequences and real line breaks. The escaped
        /// backslash-r-backslash-n pair is replaced before backslash-n so no literal backslash-r is
        /// left behind. Real CRLF is reduced to LF before every LF becomes Environment.NewLine, so
        /// a CRLF never turns into CR plus a new line. Null and empty strings are returned
        /// unchanged.
        /// </summary>
        private static string UnescapeNewlines(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Replace("\\r\\n", "\n")
                    .Replace("\\n", "\n")
                    .Replace("\r\n", "\n")
                    .Replace("\n", System.Environment.NewLine);
        }

        public static MessageBoxResult Show(
            Window? owner,
            string text,
            string title,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.None)
        {
            var dlg = new ThemedMessageBox(text, title, buttons);
            if (owner is not null && !ReferenceEquals(owner, dlg))
            {
                try
                {
                    dlg.Owner = owner;
                }
                catch (System.InvalidOperationException)
                {
                    // OPS: najlepszy effort — owner odwolany z innego watku; dialog
                    // i tak sie pokaze (jako niezalezne okno). Lepiej wyswietlic bez
                    // ownera niz nie pokazac w ogole.
                }
            }
            // Blocks until one of the click handlers or the title bar closes the dialog.
            dlg.ShowDialog();
            // Closing by the title bar leaves _result as None; that maps to Cancel for styles with
            // a Cancel button, No for Yes/No and OK otherwise. The image argument does not change the result.
            if (dlg._result != MessageBoxResult.None) return dlg._result;
            return buttons is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel
                ? MessageBoxResult.Cancel
                : buttons is MessageBoxButton.YesNo
                    ? MessageBoxResult.No
                    : MessageBoxResult.OK;
        }

        /// <summary>
        /// Overload without an owner, so the dialog shows as an independent window.
        /// </summary>
        public static MessageBoxResult Show(string text, string title,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.None)
        {
            return Show(null, text, title, buttons, image);
        }

        /// <summary>
        /// Primary means Yes for the Yes/No styles and OK for OK and OKCancel.
        /// </summary>
        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            _result = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
                ? MessageBoxResult.Yes
                : MessageBoxResult.OK;
            Close();
        }

        /// <summary>
        /// Secondary means No for the Yes/No styles and Cancel for OKCancel; the OK style keeps it
        /// collapsed.
        /// </summary>
        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            _result = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
                ? MessageBoxResult.No
                : MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// Made visible only for YesNoCancel, so it always means Cancel.
        /// </summary>
        private void Tertiary_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Cancel;
            Close();
        }
    }
}
