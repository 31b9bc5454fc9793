/*
 * Runs the cluster's output test one actuator at a time over a KW1281 session. Start either takes
 * the session passed to the constructor or opens one of its own, then asks for the first actuator.
 * Each Next asks for the following one until the session returns null, which ends the run and
 * re-enables Start. The _busy flag stays set across each await so clicks arriving meanwhile are
 * ignored. Only a session this window opened is ever disposed; a shared one is just detached.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.UI;

namespace Comfort.Modules.Cluster.Windows
{
    /// <summary>
    /// Output tests (03) for the cluster. Activates the needles, warning lights and
    /// the display one actuator at a time; the tester clicks "Next" each time the
    /// current actuator has been checked.
    /// </summary>
    public partial class ClusterOutputTestsWindow : Window
    {
        /// <summary>
        /// Controller address passed to OpenAsync when this window opens its own link.
        /// </summary>
        private const int ControllerAddress = ClusterRunner.UiAddress;
        private readonly Kw1281Session _sharedSession;
        /// <summary>
        /// Set only when this window opened the link itself; ReleaseSession disposes it.
        /// </summary>
        private Kw1281Session _ownedSession;
        /// <summary>
        /// The session in use, shared or owned; non-null means a test run is in progress.
        /// </summary>
        private Kw1281Session _session;
        /// <summary>
        /// Set while a connect or actuator step is awaited, so a second click during that await
        /// returns at once.
        /// </summary>
        private bool _busy;
        private bool _closed;

        /// <summary>
        /// Pass an open session to reuse it; with null, Start opens and owns its own link to
        /// the cluster.
        /// </summary>
        public ClusterOutputTestsWindow(Kw1281Session sharedSession = null)
        {
            InitializeComponent();

            _sharedSession = sharedSession;

            ApplyTexts();

            // _closed is set before releasing so that an OpenAsync still pending when the window
            // closes can see it.
            Closed += (_, _) =>
            {
                _closed = true;
                ReleaseSession();
            };
        }

        private void ApplyTexts()
        {
            Title = L("cluster.ot.title", "Output tests (03) - cluster");
            HeaderTextBlock.Text = Title;
            StartTestButton.Content = L("cluster.ot.start_btn", "Start test");
            NextTestButton.Content = L("cluster.ot.next_btn", "Next");
            CurrentActuatorLabelText.Text = L("cluster.ot.current_label", "Current test:");
            DescriptionText.Text = L(
                "cluster.ot.desc",
                "During the test the needles, warning lights and display will activate one after another. " +
                "Click \"Next\" to advance to the next actuator.");
            StatusText.Text = L("cluster.status.disconnected", "Not connected");
            CloseButton.Content = L("common.close", "Close");
        }

        private static string L(string key, string fallback) =>
            LocalizationManager.Instance.T(key, fallback);

        private async void StartTestButton_Click(object sender, RoutedEventArgs e)
        {
            // Start is ignored while a run is active; FinishTest or a failed start clears
            // _session.
            if (_busy || _session != null)
            {
                return;
            }

            OutputTextBox.Text = "";
            CurrentActuatorText.Text = "";
            CurrentActuatorBorder.Visibility = Visibility.Collapsed;
            StartTestButton.IsEnabled = false;
            NextTestButton.IsEnabled = false;

            _busy = true;
            try
            {
                if (_sharedSession != null)
                {
                    _session = _sharedSession;
                }
                else
                {
                    StatusText.Text = L("cluster.status.connecting", "Connecting...");
                    Kw1281Session opened = await Kw1281Session.OpenAsync(
                        ConnectionSettings.Port,
                        ConnectionSettings.ClusterBaud,
                        ControllerAddress);
                    // The Closed handler has already run with nothing to release, so the link
                    // opened during the await is disposed here. AdvanceAsync is skipped.
                    if (_closed)
                    {
                        opened.Dispose();
                        return;
                    }
                    _ownedSession = opened;
                    _session = _ownedSession;

                    AppendLog("[out] " + _session.EcuInfoLine);
                }

                StatusText.Text = L("cluster.ot.status.running", "Test started, waiting for controller response...");
            }
            catch (Exception ex)
            {
                // Clearing the session lets Start be clicked again to retry.
                _session = null;
                StatusText.Text = L("cluster.status.disconnected", "Not connected");
                AppendLog("[err] " + ex.Message);
                ThemedMessageBox.Show(this, string.Format(L("cluster.error.launch", "Error launching kw1281test:\n{0}"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                StartTestButton.IsEnabled = true;
                return;
            }
            finally
            {
                // Must be cleared before AdvanceAsync runs, because AdvanceAsync returns without
                // doing anything while _busy is true.
                _busy = false;
            }

            await AdvanceAsync();
        }

        private async void NextTestButton_Click(object sender, RoutedEventArgs e)
        {
            await AdvanceAsync();
        }

        private async Task AdvanceAsync()
        {
            if (_busy || _session == null)
            {
                return;
            }

            _busy = true;
            NextTestButton.IsEnabled = false;

            try
            {
                // Returns the next actuator's name, or null once the controller reports the end of
                // the sequence.
                string actuator = await _session.ActuatorTestNextAsync();

                if (actuator == null)
                {
                    AppendLog("[out] End of test.");
                    StatusText.Text = L("cluster.ot.status.done", "Output test complete");
                    FinishTest();
                    return;
                }

                AppendLog("[out] Actuator Test: " + actuator);
                CurrentActuatorText.Text = actuator;
                CurrentActuatorBorder.Visibility = Visibility.Visible;
                // Next is re-enabled only after a successful step; a failure or the end leaves it
                // disabled.
                NextTestButton.IsEnabled = true;
                StatusText.Text = L("cluster.ot.status.waiting_next", "Click \"Next\" to advance to the next test");
            }
            catch (Exception ex)
            {
                AppendLog("[err] " + ex.Message);
                StatusText.Text = L("cluster.status.disconnected", "Not connected");
                // On any failure the session is released, so the next Start reconnects or reuses
                // the shared session from the beginning.
                FinishTest();
                ThemedMessageBox.Show(this, string.Format(L("cluster.error.launch", "Error launching kw1281test:\n{0}"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
            }
        }

        private void FinishTest()
        {
            ReleaseSession();
            StartTestButton.IsEnabled = true;
            NextTestButton.IsEnabled = false;
        }

        private void ReleaseSession()
        {
            // The shared session is only detached here, never disposed. All fields end up null, so
            // a second call disposes nothing.
            _session = null;
            _ownedSession?.Dispose();
            _ownedSession = null;
        }

        private void AppendLog(string line)
        {
            OutputTextBox.AppendText(line + Environment.NewLine);
            // Keeps the newest log line in view.
            OutputTextBox.ScrollToEnd();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
