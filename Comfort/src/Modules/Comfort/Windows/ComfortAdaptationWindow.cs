/*
 * Lets the user read, test and save the adaptation value of one channel on controller address 46.
 * The channel and value text boxes are parsed by TryGetChannel and TryGetValue, and the up/down
 * buttons step them and clamp the result. Each action handler checks _busy, disables the three
 * action buttons and builds a command string. It sends that string through RunAsync, which hands
 * the optional shared session to ComfortSessionLease.AcquireAsync, and reads the reply with
 * AdaptationCommandResult.ConfirmedValue. An exception sets both readouts to a dash and shows the
 * message, and the finally block always clears _busy and re-enables the buttons.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Comfort.Core.Kw1281;
using Comfort.Core.Localization;
using Comfort.UI;

namespace Comfort.Modules.Comfort.Windows;

public partial class ComfortAdaptationWindow : Window
{
    /// <summary>
    /// Passed to ComfortSessionLease.AcquireAsync on every command.
    /// </summary>
    private const int ControllerAddress = 46;
    /// <summary>
    /// These bounds are applied only by SetChannel, so a typed channel up to 255 still passes the
    /// byte parse in TryGetChannel.
    /// </summary>
    private const int MinChannel = 0;
    private const int MaxChannel = 99;

    /// <summary>
    /// May be null, and is handed unchanged to AcquireAsync on each command.
    /// </summary>
    private readonly Kw1281Session? _sharedSession;
    /// <summary>
    /// Set on the UI thread before the first await, so a second click on any action while a command
    /// runs returns at once.
    /// </summary>
    private bool _busy;

    public ComfortAdaptationWindow(Kw1281Session? sharedSession = null)
    {
        // Must run before ApplyTexts, which writes to the named controls it creates.
        InitializeComponent();
        _sharedSession = sharedSession;
        ApplyTexts();
    }

    /// <summary>
    /// Gives every caption an English fallback through L, clears both readouts and starts with the
    /// disconnected status.
    /// </summary>
    private void ApplyTexts()
    {
        Title = L("comfort.adapt.title", "Channel adaptation - comfort module (46)");
        HeaderTextBlock.Text = Title;
        ChannelLabel.Text = L("comfort.adapt.channel_label", "Channel:");
        ValueLabel.Text = L("comfort.adapt.new_value_label", "New value:");
        CurrentLabel.Text = L("comfort.adapt.current_label", "Saved value:");
        TestLabel.Text = L("comfort.adapt.test_value_label", "Test value:");
        CurrentValueText.Text = "";
        TestValueText.Text = "";
        ReadButton.Content = L("comfort.adapt.read_btn", "Read");
        TestButton.Content = L("comfort.adapt.test_btn", "Test");
        SaveButton.Content = L("comfort.adapt.save_btn", "Save");
        CloseButton.Content = L("comfort.adapt.done_btn", "Done, back");
        StatusText.Text = L("cluster.status.disconnected", "Not connected");
    }

    private static string L(string key, string fallback)
    {
        // Passes the key and the fallback text straight to the shared LocalizationManager.
        return LocalizationManager.Instance.T(key, fallback);
    }

    private bool TryGetChannel(out byte channel)
    {
        // Trims, then parses as a byte (0–255); when parsing fails, channel comes back as 0.
        return byte.TryParse(ChannelTextBox.Text.Trim(), out channel);
    }

    private bool TryGetValue(out ushort value)
    {
        // Same pattern as TryGetChannel, for 0–65535; when parsing fails, value is 0.
        return ushort.TryParse(ValueTextBox.Text.Trim(), out value);
    }

    private void SetChannel(int value)
    {
        // Example: typed 150, then Up gives 151, which is clamped to 99; "D2" pads 5 to "05".
        var normalized = Math.Clamp(value, MinChannel, MaxChannel);
        ChannelTextBox.Text = normalized.ToString("D2");
    }

    private void ChannelUpButton_Click(object sender, RoutedEventArgs e)
    {
        // The parse result is ignored, so unparsable text counts as 0 and Up shows "01".
        TryGetChannel(out var current);
        SetChannel(current + 1);
    }

    private void ChannelDownButton_Click(object sender, RoutedEventArgs e)
    {
        TryGetChannel(out var current);
        // Down from "00" gives -1, which SetChannel clamps back to 0.
        SetChannel(current - 1);
    }

    private void SetValue(int value)
    {
        // Takes an int so that 65535+1 and 0-1 reach the clamp instead of wrapping around in a
        // ushort.
        var normalized = Math.Clamp(value, 0, 65535);
        ValueTextBox.Text = normalized.ToString();
    }

    private void ValueUpButton_Click(object sender, RoutedEventArgs e)
    {
        TryGetValue(out var current);
        SetValue(current + 1);
    }

    private void ValueDownButton_Click(object sender, RoutedEventArgs e)
    {
        TryGetValue(out var current);
        SetValue(current - 1);
    }

    /// <summary>
    /// Acquires a lease for each command, and the using disposes it after the reply, also when the
    /// command throws. Exceptions are not caught here and reach the caller's catch block.
    /// </summary>
    private async Task<(string result, bool failed)> RunAsync(string command)
    {
        using var lease = await ComfortSessionLease.AcquireAsync(_sharedSession, ControllerAddress);
        var result = await lease.Session.RunCommandAsync(command);
        return (result, false);
    }

    private async void ReadButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs before validation, so a click during a running command shows no warning either.
        if (_busy) return;
        if (!TryGetChannel(out var channel))
        {
            ThemedMessageBox.Show(this, L("comfort.adapt.invalid_channel", "Enter a valid channel number."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Both steps happen before the first await, which blocks repeat clicks from the start.
        _busy = true;
        SetButtonsEnabled(false);
        try
        {
            StatusText.Text = string.Format(L("comfort.adapt.status.reading", "Reading channel {0}..."), channel);
            // A byte is formatted without padding, so channel 5 sends "AdaptationRead 5".
            var (result, failed) = await RunAsync($"AdaptationRead {channel}");
            // An empty or whitespace reply is reported as no connection; the finally block still
            // runs after this return.
            if (failed || string.IsNullOrWhiteSpace(result))
            {
                StatusText.Text = L("cluster.status.disconnected", "Not connected");
                ThemedMessageBox.Show(this,
                    L("cluster.error.no_data", "kw1281test returned no data. Check the connection to the car."),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The readout shows the value ConfirmedValue takes from the reply, and the status line
            // reuses that text.
            CurrentValueText.Text = AdaptationCommandResult.ConfirmedValue(result).ToString();
            StatusText.Text = string.Format(L("comfort.adapt.status.read_done", "Channel {0} = {1}"), channel, CurrentValueText.Text);
        }
        catch (Exception ex)
        {
            // Both readouts are reset so that values from an earlier command are not left on
            // screen after a failure.
            CurrentValueText.Text = "—";
            TestValueText.Text = "—";
            StatusText.Text = L("comfort.adapt.status.failed", "Operation was not confirmed");
            ThemedMessageBox.Show(this, string.Format(L("comfort.adapt.error", "Adaptation failed:\n{0}"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            SetButtonsEnabled(true);
        }
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Both fields must parse; because of short-circuiting, TryGetValue is not called when the
        // channel fails.
        if (!TryGetChannel(out var channel) || !TryGetValue(out var value))
        {
            ThemedMessageBox.Show(this, L("comfort.adapt.invalid_value", "Enter a valid value."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _busy = true;
        SetButtonsEnabled(false);
        try
        {
            StatusText.Text = string.Format(L("comfort.adapt.status.testing", "Testing channel {0} = {1}..."), channel, value);
            // Sends, for example, "AdaptationTest 5 120"; only the test readout is updated, and
            // the saved-value readout keeps its text.
            var (result, _) = await RunAsync($"AdaptationTest {channel} {value}");
            var testedValue = AdaptationCommandResult.ConfirmedValue(result);
            TestValueText.Text = testedValue.ToString();
            StatusText.Text = string.Format(L("comfort.adapt.status.test_value", "Test value: {0}"), testedValue);
        }
        catch (Exception ex)
        {
            CurrentValueText.Text = "—";
            TestValueText.Text = "—";
            StatusText.Text = L("comfort.adapt.status.failed", "Operation was not confirmed");
            ThemedMessageBox.Show(this, string.Format(L("comfort.adapt.error", "Adaptation failed:\n{0}"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            SetButtonsEnabled(true);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!TryGetChannel(out var channel) || !TryGetValue(out var value))
        {
            ThemedMessageBox.Show(this, L("comfort.adapt.invalid_value", "Enter a valid value."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The format lists the channel as {0} and the value as {1}. Any answer other than Yes
        // cancels before _busy is set.
        if (ThemedMessageBox.Show(this,
                string.Format(L("comfort.adapt.save_confirm", "Write value {1} to channel {0}?\n\nThis changes the comfort module's adaptation."), channel, value),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _busy = true;
        SetButtonsEnabled(false);
        try
        {
            StatusText.Text = string.Format(L("comfort.adapt.status.saving", "Writing channel {0} = {1}..."), channel, value);
            // Sends, for example, "AdaptationSave 5 120" only after confirmation.
            var (result, failed) = await RunAsync($"AdaptationSave {channel} {value}");
            if (failed || string.IsNullOrWhiteSpace(result))
            {
                StatusText.Text = L("cluster.status.disconnected", "Not connected");
                ThemedMessageBox.Show(this,
                    L("cluster.error.no_data", "kw1281test returned no data. Check the connection to the car."),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // After a write, the saved-value readout shows the value from the save reply.
            CurrentValueText.Text = AdaptationCommandResult.ConfirmedValue(result).ToString();
            StatusText.Text = L("comfort.adapt.status.save_done", "Value written");
        }
        catch (Exception ex)
        {
            CurrentValueText.Text = "—";
            TestValueText.Text = "—";
            StatusText.Text = L("comfort.adapt.status.failed", "Operation was not confirmed");
            ThemedMessageBox.Show(this, string.Format(L("comfort.adapt.error", "Adaptation failed:\n{0}"), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            SetButtonsEnabled(true);
        }
    }

    /// <summary>
    /// The Close and up/down buttons are left alone, so they stay usable while a command runs.
    /// </summary>
    private void SetButtonsEnabled(bool enabled)
    {
        ReadButton.IsEnabled = enabled;
        TestButton.IsEnabled = enabled;
        SaveButton.IsEnabled = enabled;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
