/*
 * Shows a support window whose links and copyable values come from constants that are applied to
 * named XAML elements after InitializeComponent. Clicking a link opens its URI through the shell.
 * Clicking a copy element puts that element's Tag string on the clipboard. Errors from either
 * action are shown in a themed warning box instead of being thrown.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Comfort.UI;
using Comfort.Core.Localization;

namespace Comfort.Modules.Comfort.Windows
{
    public partial class SupportMeWindow : Window
    {
        /// <summary>
        /// Each link string is turned into a Uri in ApplyDynamicValues and must be absolute, or the
        /// constructor throws a UriFormatException.
        /// </summary>
        private const string ForumTopicUrl = "https://forum.example/l/000000000000000000/";
        private const string ChatUrl1 = "https://chat.example/support/1";
        private const string ChatUrl2 = "https://community.example/topic/2";
        private const string SbpPhoneNumber = "+70000000000";
        private const string VisaCardNumber = "0000 0000 0000 0000";

        public SupportMeWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the named elements it fills are created
            // there.
            ApplyDynamicValues();
        }

        private void ApplyDynamicValues()
        {
            ForumTopicLink.NavigateUri = new Uri(ForumTopicUrl);
            ChatLink1.NavigateUri = new Uri(ChatUrl1);
            ChatLink2.NavigateUri = new Uri(ChatUrl2);
            // Tag holds the string that a click copies, and the Text assignments below only
            // display it.
            SbpCopyText.Tag = SbpPhoneNumber;
            CardCopyText.Tag = VisaCardNumber;
            SbpValueText.Text = SbpPhoneNumber;
            CardValueText.Text = VisaCardNumber;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute must be true so the URI opens in the default handler instead of
                // being started as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this,
                    string.Format(LocalizationManager.Instance.T("supportme.openLink.error.body"), ex.Message),
                    LocalizationManager.Instance.T("supportme.openLink.error.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // The event is marked handled even after a failure, so the hyperlink performs no
            // navigation of its own.
            e.Handled = true;
        }

        private void CopyText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A sender with no string Tag, or a blank one, copies nothing and shows no
                // message.
                var value = (sender as FrameworkElement)?.Tag as string;
                if (string.IsNullOrWhiteSpace(value))
                    return;

                // Clipboard.SetText can throw when another process holds the clipboard, and that
                // case reaches the catch below.
                Clipboard.SetText(value);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this,
                    string.Format(LocalizationManager.Instance.T("supportme.copy.error.body"), ex.Message),
                    LocalizationManager.Instance.T("supportme.copy.error.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
