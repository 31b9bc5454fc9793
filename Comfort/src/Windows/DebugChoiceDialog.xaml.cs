/*
 * Modal Yes/No/Cancel prompt that shows a message through data binding to itself. The static Show
 * turns the dialog's nullable result into a MessageBoxResult.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Comfort;

namespace Comfort.Windows
{
    public partial class DebugChoiceDialog : Window
    {
        public string Message { get; }

        public DebugChoiceDialog(string message)
        {
            InitializeComponent();

            Title = Comfort.Core.Localization.LocalizationManager.Instance.T("debug.family.title");
            Message = message;
            // The window is its own DataContext so the XAML can bind to Message, which is already
            // set at this point.
            DataContext = this;
        }

        /// <summary>
        /// Setting DialogResult on a window opened with ShowDialog also closes it.
        /// </summary>
        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Closes the dialog with DialogResult left null, which Show maps to Cancel.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public static MessageBoxResult Show(Window owner, string message)
        {
            var dialog = new DebugChoiceDialog(message)
            {
                Owner = owner
            };

            // ShowDialog blocks until the dialog closes. Yes gives true, No gives false, and
            // closing any other way gives null.
            var result = dialog.ShowDialog();
            return result switch
            {
                true => MessageBoxResult.Yes,
                false => MessageBoxResult.No,
                _ => MessageBoxResult.Cancel
            };
        }
    }
}
