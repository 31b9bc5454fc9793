/*
 * Reads and clears the stored fault codes of controller 46 through kw1281test commands, and shows
 * the parsed codes in a grid. Reading starts when the window loads and again on each Refresh; both
 * go through RunAsync, which takes a session lease for one command, passing on the shared session
 * if one was given. The output is parsed by FaultCodeReader, and output it does not recognise is
 * shown raw in a message box. Clearing asks for confirmation, runs ClearFaultCodes, then reloads
 * so the grid shows what the module still reports.
 */
using System;
using System.Threading.Tasks;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Application = System.Windows.Application;
using Comfort.Core.Kw1281;
using Comfort.UI;

namespace Comfort.Modules.Comfort.Windows
{
    /// <summary>
    /// Viewer for the comfort module (controller 0x2E / 46) fault codes.
    /// Can reuse a shared session.
    /// </summary>
    public partial class ComfortFaultCodesWindow : Window
    {
        /// <summary>
        /// Every lease is taken for this address, so both the read and the clear commands go to
        /// this controller.
        /// </summary>
        private const int ControllerAddress = 46; // 0x2E — comfort / convenience module

        /// <summary>
        /// Null when the window was opened without a session; the value is handed to
        /// ComfortSessionLease on every command either way.
        /// </summary>
        private readonly Kw1281Session? _sharedSession;

        public ComfortFaultCodesWindow(Kw1281Session? sharedSession = null)
        {
            InitializeComponent();
            _sharedSession = sharedSession;
            ApplyTexts();

            // Fault codes are read once the window has loaded, so the grid fills without a button
            // press; awaiting in the handler keeps the UI thread free during the command.
            Loaded += async (_, _) => await LoadFaultCodesAsync();
        }

        private void ApplyTexts()
        {
            Title = L("comfort.faultcodes.title", "Comfort module fault codes (46)");
            HeaderTextBlock.Text = Title;
            CodeColumn.Header = L("comfort.faultcodes.col.code", "Code");
            CodeDescColumn.Header = L("comfort.faultcodes.col.component", "Component");
            StatusCodeColumn.Header = L("comfort.faultcodes.col.status", "Status");
            StatusDescColumn.Header = L("comfort.faultcodes.col.desc", "Description");
            RefreshButton.Content = L("comfort.faultcodes.btn.refresh", "Refresh");
            ClearButton.Content = L("comfort.faultcodes.btn.clear", "Clear codes");
            CloseButton.Content = L("common.close", "Close");
            StatusText.Text = L("comfort.faultcodes.status.ready", "Ready.");
        }

        /// <summary>
        /// Passes the key and its English fallback to the localization manager; every visible
        /// string in this window goes through here.
        /// </summary>
        private static string L(string key, string fallback)
            => Core.Localization.LocalizationManager.Instance.T(key, fallback);

        /// <summary>
        /// Each call takes its own lease, and the using declaration disposes it once the command
        /// returns or throws. A clear followed by a reload therefore takes two separate leases.
        /// </summary>
        private async Task<string> RunAsync(string command)
        {
            using var lease = await ComfortSessionLease.AcquireAsync(_sharedSession, ControllerAddress);
            return await lease.Session.RunCommandAsync(command);
        }

        private async Task LoadFaultCodesAsync()
        {
            StatusText.Text = L("comfort.faultcodes.status.reading", "Reading fault codes...");
            string output;
            try
            {
                output = await RunAsync("ReadFaultCodes");
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this,
                    string.Format(L("cluster.error.launch", "Error launching kw1281test:\n{0}"), ex.Message), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = L("comfort.faultcodes.status.ready", "Ready.");
                return;
            }

            // Blank or whitespace-only output is treated as a connection problem, not as an empty
            // code list, so the grid is left unchanged.
            if (string.IsNullOrWhiteSpace(output))
            {
                ThemedMessageBox.Show(this,
                    L("cluster.error.no_data", "kw1281test returned no data. Check the connection to the car."), Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText.Text = L("comfort.faultcodes.status.ready", "Ready.");
                return;
            }

            // The parsed list is bound even when recognized is false, and the raw output is then
            // shown so the user can read it.
            var codes = FaultCodeReader.Parse(output, out bool recognized);
            FaultCodesGrid.ItemsSource = codes;
            if (!recognized)
            {
                StatusText.Text = L("comfort.faultcodes.status.unexpected", "Status: unexpected kw1281test response (see details)");
                ThemedMessageBox.Show(this, output,
                    L("comfort.faultcodes.status.unexpected_title", "Unexpected response"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // "No fault codes" is shown only for a recognised response that parsed to zero
                // codes.
                StatusText.Text = codes.Count == 0
                    ? L("comfort.faultcodes.status.none", "No fault codes.")
                    : L("comfort.faultcodes.status.ready", "Ready.");
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
            => await LoadFaultCodesAsync();

        private async void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes, including closing the box, returns without sending
            // anything to the module.
            if (ThemedMessageBox.Show(this,
                    L("comfort.faultcodes.clear.confirm", "Clear the stored fault codes on the comfort module?"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            StatusText.Text = L("comfort.faultcodes.status.clearing", "Clearing fault codes...");
            try
            {
                // The reload handles its own command errors inside LoadFaultCodesAsync, so this
                // catch mostly sees failures of the clear command itself.
                await RunAsync("ClearFaultCodes");
                await LoadFaultCodesAsync();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(this,
                    string.Format(L("comfort.faultcodes.clear.error", "Error clearing fault codes:\n{0}"), ex.Message), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = L("comfort.faultcodes.status.ready", "Ready.");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
