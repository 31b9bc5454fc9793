/*
 * Code-behind for the settings view: the constructor loads the XAML layout, and the class holds
 * the handlers for the Browse, Cancel and OK buttons.
 */
using System.Windows;
using System.Windows.Controls;

namespace Comfort.Modules.Settings.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
    }
}
