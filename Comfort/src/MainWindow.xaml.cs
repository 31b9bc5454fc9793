/*
 * Once loaded, opens Comfort.Shell.MainWindow in its place and closes itself.
 */
using System.Windows;
using Comfort.Windows;

namespace Comfort;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var win = new Comfort.Shell.MainWindow();
        win.Show();
        Close();
    }
}
