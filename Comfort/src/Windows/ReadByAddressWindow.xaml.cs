/*
 * Window whose XAML wires Read, Clear, Copy and Close buttons to these handlers. Of these, only
 * Close does anything here, and it closes the window.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Comfort;

namespace Comfort.Windows;

public partial class ReadByAddressWindow : Window
{
    public ReadByAddressWindow()
    {
        InitializeComponent();
    }

    private void Read_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
