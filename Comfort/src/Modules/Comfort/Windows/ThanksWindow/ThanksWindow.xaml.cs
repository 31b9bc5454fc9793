using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Comfort.Modules.Comfort.Windows.ThanksWindow;

public partial class ThanksWindow : Window
{
    public ThanksWindow()
    {
        InitializeComponent();
        // Cap to the working area so the window never grows taller
        // than the screen, leaving a comfortable margin for the
        // taskbar.
        Loaded += (_, _) =>
        {
            double available = SystemParameters.WorkArea.Height;
            if (available > 0)
            {
                // Math.Max keeps MaxHeight from dropping below MinHeight; on a 700-pixel work area
                // the cap is 640.
                MaxHeight = Math.Max(MinHeight, available - 60);
            }
        };
    }
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Open the URL in the user's default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            global::Comfort.UI.ThemedMessageBox.Show(this,
                string.Format(global::Comfort.Core.Localization.LocalizationManager.Instance.T("thanks.openLink.error.body", null), ex.Message),
                global::Comfort.Core.Localization.LocalizationManager.Instance.T("thanks.openLink.error.title", null),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Marking the event handled stops WPF's own navigation attempt, which a hyperlink outside
        // a navigation host can't perform; this runs even when the browser launch failed.
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
