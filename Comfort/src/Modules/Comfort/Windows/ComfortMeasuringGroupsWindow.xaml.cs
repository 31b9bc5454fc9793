/*
 * Polls one measuring group of controller 46 in a loop and shows up to four values. Field labels,
 * tooltips and the group title come from GroupDefinitionsCatalog, chosen by a module key matched
 * against the session's ECU info line or startup log. The selected group lives in _currentGroup:
 * the text box or the up/down buttons change it, and RefreshGroupUi reloads its labels. Read group
 * starts a loop that runs until Stop, Close, closing the window or a read error; the loop opens
 * its own session when none was shared and disposes only that one. The group may change during
 * polling, and each reading is shown only if its group is still the selected one.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using BitFab.KW1281Test;
using BitFab.KW1281Test.Blocks;
using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.UI;

namespace Comfort.Modules.Comfort.Windows
{
    /// <summary>
    /// Live reader for measuring groups on the comfort module (controller 0x2E / 46).
    /// Can reuse a shared session.
    /// </summary>
    public partial class ComfortMeasuringGroupsWindow : Window
    {
        private const int ControllerAddress = 46; // 0x2E — comfort / convenience module
        private const int MinGroup = 1;
        private const int MaxGroup = 255;
        /// <summary>
        /// Pause between reads; at 5 ms the polling rate is set mostly by how long each read takes.
        /// </summary>
        private static readonly TimeSpan LivePollInterval = TimeSpan.FromMilliseconds(5);

        /// <summary>
        /// These four arrays run in parallel, indexed 0-3 by field position, so index i is the same
        /// on-screen field in each of them.
        /// </summary>
        private readonly TextBlock[] _label1;
        private readonly TextBlock[] _label2;
        private readonly TextBlock[] _valueText;
        private readonly Border[] _fieldBorder;
        private readonly Kw1281Session? _sharedSession;

        /// <summary>
        /// The group is stored as a byte because 1-255 fits; SetCurrentGroup clamps in int before
        /// narrowing, so the cast never wraps.
        /// </summary>
        private byte _currentGroup = 1;
        /// <summary>
        /// Non-null only while a poll loop runs, and it also blocks a second loop from starting.
        /// </summary>
        private CancellationTokenSource? _liveCts;
        /// <summary>
        /// Stays null until a session has been matched to a module; while it is null, labels and
        /// title stay blank.
        /// </summary>
        private string? _moduleKey;
        /// <summary>
        /// Set while SetCurrentGroup writes the text box, so the TextChanged handler does not parse
        /// that text again or refresh a second time.
        /// </summary>
        private bool _suppressGroupTextChanged;
        /// <summary>
        /// Makes the TextChanged handler ignore events raised before the constructor has built the
        /// arrays and the module key.
        /// </summary>
        private bool _initialized;

        public ComfortMeasuringGroupsWindow(Kw1281Session? sharedSession = null)
        {
            InitializeComponent();

            _sharedSession = sharedSession;

            _label1 = new[] { Field1Label1, Field2Label1, Field3Label1, Field4Label1 };
            _label2 = new[] { Field1Label2, Field2Label2, Field3Label2, Field4Label2 };
            _valueText = new[] { Field1Value, Field2Value, Field3Value, Field4Value };
            _fieldBorder = new[] { Field1Border, Field2Border, Field3Border, Field4Border };

            if (_sharedSession != null)
            {
                // With a shared session, the key can be matched at once. The ECU info line is used
                // when present, and the startup log otherwise.
                _moduleKey = GroupDefinitionsCatalog.MatchModuleKey(_sharedSession.EcuInfoLine ?? _sharedSession.StartupLog);
            }

            ApplyTexts();
            RefreshGroupUi();
            _initialized = true;

            // Closing the window in any way cancels a running loop, and the loop's finally block
            // then releases its session and resets the buttons.
            Closed += (_, _) => _liveCts?.Cancel();
        }

        private void ApplyTexts()
        {
            Title = L("comfort.mb.title", "Measuring groups (08) - comfort module");
            HeaderTextBlock.Text = Title;
            GroupLabel.Text = L("comfort.mb.group_label", "Group");
            ReadGroupButton.Content = L("comfort.mb.read_btn", "Read group");
            StopLiveButton.Content = L("comfort.mb.stop_live_btn", "Stop");
            GroupRangeHintText.Text = string.Format(L("comfort.mb.group_range_hint", "Groups {0}-{1}"), MinGroup, MaxGroup);
            StatusText.Text = L("cluster.status.disconnected", "Not connected");
            CloseButton.Content = L("common.close", "Close");
        }

        private static string L(string key, string fallback)
            => LocalizationManager.Instance.T(key, fallback);

        private void SetCurrentGroup(int value)
        {
            // The up/down handlers compute in int. Down from 1 gives 0, which clamps to 1; up from
            // 255 gives 256, which clamps to 255. So the buttons stop at the ends instead of
            // wrapping.
            var clamped = Math.Clamp(value, MinGroup, MaxGroup);
            _currentGroup = (byte)clamped;
            _suppressGroupTextChanged = true;
            GroupTextBox.Text = clamped.ToString();
            _suppressGroupTextChanged = false;
            RefreshGroupUi();
        }

        /// <summary>
        /// Resets the layout to four visible, empty fields. The labels are filled only when a
        /// module key is known and the catalog has a definition for this group in the current
        /// language.
        /// </summary>
        private void RefreshGroupUi()
        {
            GroupDef? groupDef = null;
            if (_moduleKey != null
                && GroupDefinitionsCatalog.TryLoad(_moduleKey, LocalizationManager.Instance.CurrentLanguageCode) is { } defs)
            {
                defs.TryGetValue(_currentGroup, out groupDef);
            }

            GroupTitleText.Text = groupDef?.Title ?? "";

            FieldsGrid.Columns = 4;
            GroupMessagePanel.Visibility = Visibility.Collapsed;
            FieldsGrid.Visibility = Visibility.Visible;
            for (var i = 0; i < 4; i++)
            {
                var field = groupDef?.Fields[i];
                _label1[i].Text = field?.Label1 ?? "";
                _label2[i].Text = field?.Label2 ?? "";
                _fieldBorder[i].ToolTip = field?.Spec;
                _valueText[i].Text = "";
                _fieldBorder[i].Visibility = Visibility.Visible;
            }
        }

        private void GroupTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_initialized || _suppressGroupTextChanged) return;
            // Text that fails to parse or is out of range leaves the group unchanged and the box
            // uncorrected; for example, "300" fails byte parsing and "0" fails the range check.
            if (byte.TryParse(GroupTextBox.Text.Trim(), out var parsed) && parsed >= MinGroup && parsed <= MaxGroup)
            {
                _currentGroup = parsed;
                RefreshGroupUi();
            }
        }

        private void GroupUpButton_Click(object sender, RoutedEventArgs e)
            => SetCurrentGroup(_currentGroup + 1);

        private void GroupDownButton_Click(object sender, RoutedEventArgs e)
            => SetCurrentGroup(_currentGroup - 1);

        private void ShowFieldValues(MeasuringGroupReading reading)
        {
            var lang = LocalizationManager.Instance.CurrentLanguageCode;
            // A whole-row reading hides the fields and shows one formatted message. Otherwise the
            // column count follows the number of values, clamped to 1-4: two values give two
            // columns, with fields 3 and 4 collapsed.
            GroupMessagePanel.Visibility = reading.IsWholeRow ? Visibility.Visible : Visibility.Collapsed;
            FieldsGrid.Visibility = reading.IsWholeRow ? Visibility.Collapsed : Visibility.Visible;
            GroupMessageText.Text = reading.IsWholeRow ? reading.Format(lang) : "";
            FieldsGrid.Columns = Math.Clamp(reading.Values.Count, 1, 4);
            for (var i = 0; i < 4; i++)
            {
                _fieldBorder[i].Visibility = i < reading.Values.Count ? Visibility.Visible : Visibility.Collapsed;
                _valueText[i].Text = i < reading.Values.Count ? reading.Values[i].Format(lang) : "";
            }
        }

        private async void ReadGroupButton_Click(object sender, RoutedEventArgs e)
        {
            // A click while polling is running is ignored.
            if (_liveCts is not null)
                return;

            _liveCts = new CancellationTokenSource();
            var token = _liveCts.Token;
            ReadGroupButton.IsEnabled = false;
            StopLiveButton.IsEnabled = true;

            // Only a session opened here is disposed in finally; a shared session belongs to the
            // caller and stays open.
            var ownSession = _sharedSession is null;
            var session = _sharedSession;
            var updates = 0;
            try
            {
                if (ownSession)
                {
                    StatusText.Text = L("cluster.status.connecting", "Connecting...");
                    session = await Kw1281Session.OpenAsync(
                        ConnectionSettings.Port,
                        ConnectionSettings.Baud,
                        ControllerAddress,
                        token);
                    // The module is identified from the new session, and labels are refreshed
                    // before the first read.
                    _moduleKey = GroupDefinitionsCatalog.MatchModuleKey(session.EcuInfoLine ?? session.StartupLog);
                    RefreshGroupUi();
                }

                while (!token.IsCancellationRequested)
                {
                    // The group is captured here, so the read, the match check and the status text
                    // use one number even if the user changes groups during the await.
                    var group = _currentGroup;
                    MeasuringGroupReading? reading = null;
                    string? error = null;
                    try
                    {
                        reading = await session!.ReadComfortGroupAsync(group, token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during a read leaves at once, through finally.
                        return;
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }

                    // A read that finishes after Stop is thrown away.
                    if (token.IsCancellationRequested)
                        break;

                    // A failed read ends polling with the error in the status bar and no message
                    // box; finally keeps this text because it is not the live-polling message.
                    if (error is not null)
                    {
                        StatusText.Text = string.Format(L("cluster.error.launch", "Error launching kw1281test:\n{0}"), error);
                        break;
                    }

                    // A reading for a group the user has left is not shown, but it still counts as
                    // an update.
                    if (group == _currentGroup)
                        ShowFieldValues(reading!);
                    updates++;
                    StatusText.Text = string.Format(L("comfort.mb.status.live_running", "Live polling group {0}... (updates: {1})"), group, updates);

                    try
                    {
                        await Task.Delay(LivePollInterval, token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = L("cluster.status.disconnected", "Not connected");
            }
            catch (Exception ex)
            {
                StatusText.Text = L("cluster.status.disconnected", "Not connected");
                ThemedMessageBox.Show(this,
                    string.Format(L("cluster.error.launch", "Error launching kw1281test:\n{0}"), ex.Message), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (ownSession)
                    session?.Dispose();
                _liveCts?.Dispose();
                // Clearing the source lets the next click start a new loop.
                _liveCts = null;
                ReadGroupButton.IsEnabled = true;
                StopLiveButton.IsEnabled = false;
                // The status is replaced only while it still shows the running message, matched by
                // the English prefix or by a localized substring; error and disconnected texts
                // stay.
                if (StatusText.Text.StartsWith("Live polling", StringComparison.OrdinalIgnoreCase) ||
                    StatusText.Text.Contains("live-опрос", StringComparison.OrdinalIgnoreCase))
                {
                    StatusText.Text = L("comfort.mb.status.live_stopped", "Live polling stopped");
                }
            }
        }

        /// <summary>
        /// Only signals cancellation; the loop's finally block does the cleanup.
        /// </summary>
        private void StopLiveButton_Click(object sender, RoutedEventArgs e) => _liveCts?.Cancel();

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling here and again in the Closed handler does no harm; the loop sees
            // cancellation either way.
            _liveCts?.Cancel();
            Close();
        }
    }
}
