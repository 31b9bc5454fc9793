/*
 * Shows a message that any thread can update, because SetMessage marshals the change through the
 * window's Dispatcher.
 */
using System.Windows;

namespace Comfort.UI;

public partial class BusyProgressWindow : Window
{
    public BusyProgressWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    public void SetMessage(string message)
    {
        Dispatcher.Invoke(() => MessageText.Text = message);
    }
}
