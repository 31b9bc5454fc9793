/*
 * Shows a cluster's warning-sound settings (two on/off switches plus beep and chime volume and
 * frequency sliders) and sends them back through a caller-supplied async delegate. The constructor
 * fills the controls only when all six real values are present; otherwise it shows example
 * settings and stays read-only. RefreshMode derives the Apply button state and the note text from
 * the confirmed-data flag and the busy flag. The Apply handler is the only path that writes, and
 * it passes every control's current value at once.
 */
using System;
using System.Windows;
using Comfort.Core.Localization;

namespace Comfort.Modules.Cluster.Windows
{
    public partial class ClusterWarningSoundsWindow : Window
    {
        private readonly string _dumpLabel;
        private readonly bool _dataConfirmed;
        /// <summary>
        /// Takes, in order: speed warning, forgotten light, beep volume percent, beep frequency,
        /// chime volume percent, chime frequency.
        /// </summary>
        private readonly Func<bool, bool, double, int, double, int, System.Threading.Tasks.Task> _applyAsync;
        private bool _initialized;
        private bool _busy;
        /// <summary>
        /// Only steers the speed-warning hint text; null means the coding is unknown.
        /// </summary>
        private readonly byte? _countryVariant;

        public ClusterWarningSoundsWindow(
            string dumpLabel,
            bool? realSpeedWarning,
            bool? realForgottenLight,
            double? realVolumeBeepPercent,
            int? realFrequencyBeep,
            double? realVolumeChimePercent,
            int? realFrequencyChime,
            Func<bool, bool, double, int, double, int, System.Threading.Tasks.Task> applyAsync,
            byte? countryVariant = null)
        {
            InitializeComponent();

            _dumpLabel = dumpLabel;
            _applyAsync = applyAsync;
            _countryVariant = countryVariant;
            // Must run after the fields above are set, because the title and the speed hint read
            // _dumpLabel and _countryVariant.
            ApplyTexts();

            // If any single value is null, nothing is loaded: the sliders keep their markup
            // defaults and Apply stays disabled.
            if (realSpeedWarning.HasValue
                && realForgottenLight.HasValue
                && realVolumeBeepPercent.HasValue
                && realFrequencyBeep.HasValue
                && realVolumeChimePercent.HasValue
                && realFrequencyChime.HasValue)
            {
                _dataConfirmed = true;
                SpeedWarningCheckBox.IsChecked = realSpeedWarning.Value;
                ForgottenLightCheckBox.IsChecked = realForgottenLight.Value;
                VolumeBeepSlider.Value = realVolumeBeepPercent.Value;
                FrequencyBeepSlider.Value = realFrequencyBeep.Value;
                VolumeChimeSlider.Value = realVolumeChimePercent.Value;
                FrequencyChimeSlider.Value = realFrequencyChime.Value;
            }
            else
            {
                // Illustrative placeholder — never a real controller bit.
                SpeedWarningCheckBox.IsChecked = true;
                ForgottenLightCheckBox.IsChecked = true;
            }

            // Runs after _dataConfirmed has its final value so the button and the note match the
            // mode.
            RefreshMode();
            _initialized = true;
        }

        /// <summary>
        /// Turns literal escape sequences in translations into real line breaks; "\\r\\n" is
        /// replaced first so its "\\n" part is not converted on its own into a stray backslash-r
        /// plus newline.
        /// </summary>
        private static string L(string key, string fallback) =>
            LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);

        private void ApplyTexts()
        {
            Title = string.Format(L("cluster.warningsounds.title", "Warning sounds | {0}"), _dumpLabel);
            HeaderTextBlock.Text = Title;
            SpeedWarningTitleText.Text = L("cluster.warningsounds.speed_title", "Speed warning");
            // Coding 6 gets its own text, and any other known coding is shown by number in a
            // caution text.
            SpeedWarningHintText.Text = _countryVariant switch
            {
                null => L("cluster.warningsounds.speed_hint", "depending on country coding"),
                6 => L("cluster.warningsounds.speed_hint_country_ok", "Country coding 6 — the cluster sounds this warning on its own."),
                _ => string.Format(
                    L("cluster.warningsounds.speed_hint_country_other", "Country coding {0}: the bit is stored, but the warning may stay silent — checked on a car with coding 1, where it does not sound. Known to work with coding 6 (Saudi Arabia)."),
                    _countryVariant.Value)
            };
            SpeedWarningCheckBox.Content = L("cluster.warningsounds.speed_checkbox", "Warning sound from 120km/h");
            SpeedWarningApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            ForgottenLightTitleText.Text = L("cluster.warningsounds.forgotten_light_title", "\"Forgotten light\" warning");
            ForgottenLightCheckBox.Content = L("cluster.warningsounds.forgotten_light_checkbox", "Buzzer when door is opened (engine off and light on)");
            VolumeBeepTitleText.Text = L("cluster.warningsounds.volume_beep_title", "Volume warning sound (\"Beep\")");
            VolumeBeepMinLabel.Text = "0%";
            VolumeBeepMaxLabel.Text = "100%";
            FrequencyBeepTitleText.Text = L("cluster.warningsounds.frequency_beep_title", "Frequency warning sound (\"Beep\")");
            FrequencyBeepMinLabel.Text = "0";
            FrequencyBeepMaxLabel.Text = "255";
            VolumeChimeTitleText.Text = L("cluster.warningsounds.volume_chime_title", "Volume indicator sound (\"chime\")");
            VolumeChimeMinLabel.Text = "0%";
            VolumeChimeMaxLabel.Text = "100%";
            FrequencyChimeTitleText.Text = L("cluster.warningsounds.frequency_chime_title", "Frequency Indicator sound (\"chime\")");
            FrequencyChimeMinLabel.Text = "0";
            FrequencyChimeMaxLabel.Text = "255";
            RestoreDefaultsButton.Content = "↺ " + L("cluster.warningsounds.restore_btn", "Restore default volume/frequency values");
        }

        /// <summary>
        /// Called at start-up and around each apply, so the button is off while a write is in
        /// flight or when no real data was loaded.
        /// </summary>
        private void RefreshMode()
        {
            SpeedWarningApplyButton.IsEnabled = _dataConfirmed && !_busy;
            UnverifiedNoteText.Text = _dataConfirmed
                ? L("cluster.warningsounds.confirmed_note", "Everything on this window is confirmed and real - all checkboxes, all 4 volume/frequency sliders, and \"Restore default values\" (which sets the sliders back to the confirmed factory defaults).")
                : L("cluster.warningsounds.unverified_note_nodata", "Not available - connect to the cluster or open a dump file first. Showing an illustrative example.");
        }

        /// <summary>
        /// Handlers that do nothing, so changing a control has no effect until Apply is pressed.
        /// </summary>
        private void ValueChanged(object sender, RoutedEventArgs e) { }
        private void ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { }

        private async void SpeedWarningApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops a second click while the first write is still awaited, and blocks writes in
            // example mode.
            if (_busy || !_dataConfirmed)
                return;

            _busy = true;
            RefreshMode();
            try
            {
                // Frequencies are sent as whole numbers using Math.Round's default to-even rule:
                // 63.6 becomes 64 and 62.5 becomes 62, while the volumes stay unrounded doubles.
                await _applyAsync(
                    SpeedWarningCheckBox.IsChecked == true,
                    ForgottenLightCheckBox.IsChecked == true,
                    VolumeBeepSlider.Value,
                    (int)Math.Round(FrequencyBeepSlider.Value),
                    VolumeChimeSlider.Value,
                    (int)Math.Round(FrequencyChimeSlider.Value));
            }
            finally
            {
                // Runs even if the delegate throws, so the window never stays stuck with Apply
                // disabled.
                _busy = false;
                RefreshMode();
            }
        }

        /// <summary>
        /// Changes only the four sliders and leaves the checkboxes as they are; nothing reaches the
        /// cluster until Apply is pressed.
        /// </summary>
        private void RestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            VolumeBeepSlider.Value = 100;
            FrequencyBeepSlider.Value = 64;
            VolumeChimeSlider.Value = 50;
            FrequencyChimeSlider.Value = 12;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
