/*
 * Shows the cluster's stored fault codes and lets the user refresh, copy or clear them, while a
 * presenter does the actual work. The public constructor builds a presenter whose commands go
 * through ClusterRunner with a 20-second timeout, on the shared session if one is given. The
 * internal constructor takes a ready presenter. Each time the presenter raises Changed, ApplyState
 * copies its properties into the controls, so the window keeps no state of its own besides the
 * presenter reference. A refresh starts when the window loads, and closing is refused while a
 * command is busy.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.UI;

namespace Comfort.Modules.Cluster.Windows
{
    public partial class FaultCodesWindow : Window
    {
        private readonly ClusterFaultCodesPresenter _presenter;

        /// <summary>
        /// The command delegate captures sharedSession and passes it, with the 20-second timeout,
        /// to every run the presenter starts.
        /// </summary>
        public FaultCodesWindow(Kw1281Session sharedSession = null)
            : this(new ClusterFaultCodesPresenter(command =>
                ClusterRunner.RunAsync(sharedSession, command, TimeSpan.FromSeconds(20))))
        {
        }

        internal FaultCodesWindow(ClusterFaultCodesPresenter presenter)
        {
            InitializeComponent();
            _presenter = presenter;
            ApplyTexts();
            // Subscribing first means later presenter changes reach the controls; the direct call
            // after it fills them with the initial state at once.
            _presenter.Changed += ApplyState;
            ApplyState();
            base.Loaded += async (_, _) => await _presenter.RefreshAsync();
            // While the presenter is busy, every close attempt is cancelled, which matches the
            // Close button being disabled in ApplyState.
            Closing += (_, e) => e.Cancel = _presenter.IsBusy;
        }

        private static string L(string key, string fallback)
        {
            return LocalizationManager.Instance.T(key, fallback);
        }

        private void ApplyTexts()
        {
            Title = HeaderTextBlock.Text = L("cluster.faultcodes.title", "Cluster fault codes (17)");
            CodeColumn.Header = L("cluster.faultcodes.col.code", "Code");
            CodeDescColumn.Header = L("cluster.faultcodes.col.component", "Component");
            StatusCodeColumn.Header = L("cluster.faultcodes.col.status", "Status");
            StatusDescColumn.Header = L("cluster.faultcodes.col.desc", "Description");
            RefreshButton.Content = L("cluster.faultcodes.btn.refresh", "Refresh");
            CopyButton.Content = L("cluster.faultcodes.btn.copy", "Copy report");
            ClearButton.Content = L("cluster.faultcodes.btn.clear", "Clear codes");
            CloseButton.Content = L("common.close", "Close");
            DetailsExpander.Header = L("cluster.faultcodes.details", "Communication details");
        }

        private void ApplyState()
        {
            FaultCodesGrid.ItemsSource = _presenter.Faults;
            SummaryText.Text = _presenter.Summary;
            // One status string feeds both the status bar and the empty-list placeholder, and the
            // placeholder is visible only when Faults has no items.
            StatusText.Text = EmptyText.Text = _presenter.Status;
            EmptyText.Visibility = _presenter.Faults.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DetailsText.Text = _presenter.Details;
            DetailsExpander.Visibility =
                _presenter.Details.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            BusyProgress.Visibility = _presenter.IsBusy ? Visibility.Visible : Visibility.Collapsed;
            RefreshButton.IsEnabled = CloseButton.IsEnabled = !_presenter.IsBusy;
            ClearButton.IsEnabled = _presenter.CanClear;
            CopyButton.IsEnabled = _presenter.CanCopy;
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
            await _presenter.RefreshAsync();

        private async void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the button's enabled check before showing the confirmation, and only a
            // Yes answer runs ClearAsync.
            if (!_presenter.CanClear)
                return;

            if (ThemedMessageBox.Show(
                    this,
                    L("cluster.faultcodes.clear.confirm",
                        "Clear the stored fault codes on the cluster?"),
                    Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await _presenter.ClearAsync();
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_presenter.CanCopy)
                return;

            // Clipboard access can throw, so both outcomes only change StatusText, which the next
            // ApplyState replaces with the presenter's Status.
            try
            {
                Clipboard.SetText(_presenter.CreateReport());
                StatusText.Text = L("cluster.faultcodes.copied", "Report copied.");
            }
            catch (Exception)
            {
                StatusText.Text = L("cluster.faultcodes.copy.failed",
                    "Could not copy the report. Try again.");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
