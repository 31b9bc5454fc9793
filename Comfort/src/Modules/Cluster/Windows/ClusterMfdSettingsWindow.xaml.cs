/*
 * Shows three groups of cluster settings (frost warning, MDA brightness and three feature flags),
 * seeds them from nullable starting values supplied by the caller, and returns edited values
 * through caller-supplied async callbacks. The constructor stores the values and callbacks, fills
 * the brightness combo, sets the texts, and then runs one refresh per row. Each refresh enables
 * that row's controls only when its starting values are present. Each row's Apply button awaits
 * its own callback under a per-row busy flag. Apply all validates the frost temperature, awaits
 * the available rows' callbacks in turn, and then closes the window.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Localization;
using Comfort.UI;

namespace Comfort.Modules.Cluster.Windows
{
    /// <summary>
    /// Standalone MFD/FIS settings window for the cluster view. Lets the user adjust
    /// MDA brightness, the outside temp at which the frost warning fires, and the on-off
    /// feature flags (distance to empty, welcome message, reduced fuel at standstill).
    /// Consumption correction and orange display are shown but not implemented yet.
    /// </summary>
    public partial class ClusterMfdSettingsWindow : Window
    {
        /// <summary>
        /// Substituted into the title's {0} placeholder. The header text copies the title.
        /// </summary>
        private readonly string _dumpLabel;

        // Frost warning row.
        private readonly bool? _initialFrostActive;
        /// <summary>
        /// A null here or in the active flag makes the whole frost row unavailable. It only seeds
        /// the text box and is never changed after an apply.
        /// </summary>
        private readonly int? _initialFrostTempC;
        /// <summary>
        /// Receives the checkbox state and a temperature already validated to 0 to 9.
        /// </summary>
        private readonly Func<bool, int, Task> _applyFrostWarningAsync;
        /// <summary>
        /// Set for the duration of the awaited callback so that clicks arriving meanwhile return at
        /// once.
        /// </summary>
        private bool _busyFrostWarning;

        // Features row.
        private readonly bool? _initialDistanceToEmpty;
        /// <summary>
        /// Each feature flag is independently nullable. A null flag disables only its own checkbox,
        /// and the row counts as available when any flag has a value.
        /// </summary>
        private readonly bool? _initialWelcomeMessage;
        private readonly bool? _initialFuelStandstill;
        /// <summary>
        /// Arguments are distance to empty, welcome message and fuel at standstill, in that order.
        /// An unknown flag's checkbox is unchecked and disabled, so it is passed as false.
        /// </summary>
        private readonly Func<bool, bool, bool, Task> _applyFeaturesAsync;
        private bool _busyFeatures;

        // MDA brightness row.
        private readonly bool? _initialMdaActive;
        /// <summary>
        /// Mapped to a combo index by integer division by 10, so 40 selects index 4 ("40%") and 45
        /// also selects index 4.
        /// </summary>
        private readonly int? _initialMdaPercent;
        /// <summary>
        /// Receives the active state and SelectedIndex * 10, which is a multiple of 10 from 0 to
        /// 100.
        /// </summary>
        private readonly Func<bool, int, Task> _applyMdaBrightnessAsync;
        private bool _busyMdaBrightness;

        /// <summary>
        /// Guards only the Apply all button and is independent of the per-row busy flags.
        /// </summary>
        private bool _busyApplyAll;


        /// <summary>
        /// Passing null for a row's starting values marks that row as unavailable. The callbacks
        /// are stored and invoked only from the Apply buttons.
        /// </summary>
        public ClusterMfdSettingsWindow(
            string dumpLabel,
            bool? frostActive,
            int? frostTempC,
            Func<bool, int, Task> applyFrostWarningAsync,
            bool? distanceToEmpty,
            bool? welcomeMessage,
            bool? fuelStandstill,
            Func<bool, bool, bool, Task> applyFeaturesAsync,
            bool? mdaActive,
            int? mdaPercent,
            Func<bool, int, Task> applyMdaBrightnessAsync)
        {
            // Named XAML controls exist only after this call, so it must run before any line that
            // touches them.
            InitializeComponent();
            _dumpLabel = dumpLabel;

            _initialFrostActive = frostActive;
            _initialFrostTempC = frostTempC;
            _applyFrostWarningAsync = applyFrostWarningAsync;

            _initialDistanceToEmpty = distanceToEmpty;
            _initialWelcomeMessage = welcomeMessage;
            _initialFuelStandstill = fuelStandstill;
            _applyFeaturesAsync = applyFeaturesAsync;

            _initialMdaActive = mdaActive;
            _initialMdaPercent = mdaPercent;
            _applyMdaBrightnessAsync = applyMdaBrightnessAsync;

            // MDA brightness combo offers 0 to 100 % in 10 % steps.
            for (int p = 0; p <= 100; p += 10)
            {
                // Item index i holds i * 10 percent, giving 11 items from index 0 (0%) to index 10
                // (100%). Both the refresh and the apply paths depend on this mapping.
                MdaBrightnessCombo.Items.Add(new ComboBoxItem { Content = p + "%" });
            }
            // 0% stays selected when the MDA row has no starting values.
            MdaBrightnessCombo.SelectedIndex = 0;

            ApplyTexts();
            // The refreshes run after the combo is filled so that the MDA refresh has an item to
            // select.
            RefreshFrostWarningUi();
            RefreshFeaturesUi();
            RefreshMdaBrightnessUi();

            // Rows without a verified offset are not implemented yet.
            var notImplementedTooltip = L("cluster.mfdsettings.not_implemented", "Not implemented yet - no verified offset for this setting. Will be added after testing on a bench cluster, not connected to a car.");
            ConsumptionCorrectionSlider.ToolTip = notImplementedTooltip;
            OrangeDisplayCheck.ToolTip = notImplementedTooltip;
        }

        /// <summary>
        /// Looks up the localized string with an English fallback, then turns literal backslash
        /// sequences into real line breaks. "\r\n" is replaced first; replacing "\n" first would
        /// leave a literal "\r" in front of every break.
        /// </summary>
        private static string L(string key, string fallback)
        {
            return LocalizationManager.Instance.T(key, fallback)
                .Replace("\\r\\n", "\r\n")
                .Replace("\\n", Environment.NewLine);
        }

        private void ApplyTexts()
        {
            // With the fallback and a label "x", the title becomes "MFD settings | x". The header
            // must be set after the title because it copies it.
            Title = string.Format(L("cluster.mfdsettings.title", "MFD settings | {0}"), _dumpLabel);
            HeaderTextBlock.Text = Title;
            MdaBrightnessTitle.Text = L("cluster.mfdsettings.mda_brightness", "Increase MDA brightness");
            MdaBrightnessActiveLabel.Text = L("cluster.mfdsettings.active", "activ");
            MdaBrightnessApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            FrostWarningTitle.Text = L("cluster.mfdsettings.frost_warning", "Frost warning");
            FrostWarningActiveLabel.Text = L("cluster.mfdsettings.active", "activ");
            FrostWarningAtLabel.Text = L("cluster.mfdsettings.at", "at");
            FrostWarningUnitLabel.Text = L("cluster.mfdsettings.outside_temp", "°C Outside temperature");
            FrostWarningApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            FeaturesTitle.Text = L("cluster.mfdsettings.features", "Features");
            FeaturesApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            DistanceToEmptyNote.Text = L("cluster.mfdsettings.distance_to_empty", "Distance to empty");
            WelcomeMessageFeatureNote.Text = L("cluster.mfdsettings.welcome_feature", "Welcome message on ignition on");
            FuelStandstillNote.Text = L("cluster.mfdsettings.fuel_standstill", "Average fuel consumption reduce at standstill — 15.5 liters instead of 99.9 liters");
            ConsumptionCorrectionTitle.Text = L("cluster.mfdsettings.consumption_correction", "Consumption Correction");
            // Fixed starting text; the slider's ValueChanged handler overwrites it.
            ConsumptionCorrectionValueText.Text = "100%";
            FisTitle.Text = L("cluster.mfdsettings.fis", "FIS (large MFD)");
            OrangeDisplayLabel.Text = L("cluster.mfdsettings.orange_display", "Upper display section in orange instead of red");
            ApplyAllButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
        }

        /// <summary>
        /// WPF can raise ValueChanged while InitializeComponent is still setting the slider's
        /// initial value, before the value text element exists, hence the null check. The value is
        /// truncated, so 99.7 shows as "99%".
        /// </summary>
        private void ConsumptionCorrectionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ConsumptionCorrectionValueText == null)
            {
                return;
            }

            ConsumptionCorrectionValueText.Text = ((int)ConsumptionCorrectionSlider.Value).ToString(CultureInfo.InvariantCulture) + "%";
        }


        /// <summary>
        /// Uses the row's localized title as the message box caption.
        /// </summary>
        private void MdaBrightnessInfoButton_Click(object sender, RoutedEventArgs e)
        {
            ThemedMessageBox.Show(this, L("cluster.mfdsettings.mda_brightness_info", "By increasing the brightness, an aged MFA may be more readable again under warm conditions."), MdaBrightnessTitle.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void FrostWarningInfoButton_Click(object sender, RoutedEventArgs e)
        {
            ThemedMessageBox.Show(this, L("cluster.mfdsettings.frost_warning_info", "The frost warning appears together with a gong sound. By default, the message is active at 4°C."), FrostWarningTitle.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The row needs both the active flag and the temperature. The null-forgiving reads below
        /// run only after that check has passed. A temperature of 4 shows "...=4°C" in the status
        /// line.
        /// </summary>
        private void RefreshFrostWarningUi()
        {
            bool available = _initialFrostActive.HasValue && _initialFrostTempC.HasValue;
            FrostWarningActiveCheck.IsEnabled = available;
            FrostWarningTempBox.IsEnabled = available;
            FrostWarningApplyButton.IsEnabled = available;

            if (!available)
            {
                FrostWarningStatusText.Text = L("cluster.mfdsettings.frost_unavailable", "Not available - connect to the cluster or open a dump file first.");
                return;
            }

            FrostWarningActiveCheck.IsChecked = _initialFrostActive!.Value;
            FrostWarningTempBox.Text = _initialFrostTempC!.Value.ToString(CultureInfo.InvariantCulture);
            FrostWarningStatusText.Text = string.Format(L("cluster.mfdsettings.frost_raw", "Raw: 0x1F5=warning mode, 0x200-0x201={0}°C"), _initialFrostTempC.Value);
        }

        /// <summary>
        /// Does nothing while busy or when the row is unavailable. NumberStyles.Integer accepts
        /// surrounding spaces and a sign, so " 3" passes, while "10", "-1" and "4.5" show a warning
        /// and send nothing.
        /// </summary>
        private async void FrostWarningApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyFrostWarning || !_initialFrostActive.HasValue)
            {
                return;
            }

            if (!int.TryParse(FrostWarningTempBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tempC) || tempC < 0 || tempC > 9)
            {
                ThemedMessageBox.Show(this, L("cluster.mfdsettings.frost_invalid_temp", "Enter a whole number temperature from 0 to 9°C."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The busy flag and the disabled button are set before the await. The finally block
            // restores both even if the callback throws.
            _busyFrostWarning = true;
            FrostWarningApplyButton.IsEnabled = false;
            try
            {
                await _applyFrostWarningAsync(FrostWarningActiveCheck.IsChecked == true, tempC);
            }
            finally
            {
                _busyFrostWarning = false;
                FrostWarningApplyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same availability rule as the frost row: both the active flag and the percent must have
        /// values.
        /// </summary>
        private void RefreshMdaBrightnessUi()
        {
            bool available = _initialMdaActive.HasValue && _initialMdaPercent.HasValue;
            MdaBrightnessActiveCheck.IsEnabled = available;
            MdaBrightnessCombo.IsEnabled = available;
            MdaBrightnessApplyButton.IsEnabled = available;

            if (!available)
            {
                MdaBrightnessStatusText.Text = L("cluster.mfdsettings.frost_unavailable", "Not available - connect to the cluster or open a dump file first.");
                return;
            }

            MdaBrightnessActiveCheck.IsChecked = _initialMdaActive!.Value;
            MdaBrightnessCombo.SelectedIndex = _initialMdaPercent!.Value / 10;
            MdaBrightnessStatusText.Text = L("cluster.mfdsettings.mda_raw", "Raw: 0x39F=active flag, 0x3A0=percent/10");
        }

        /// <summary>
        /// No validation is needed because the combo only offers fixed 10 % steps.
        /// </summary>
        private async void MdaBrightnessApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyMdaBrightness || !_initialMdaActive.HasValue)
            {
                return;
            }

            int percent = MdaBrightnessCombo.SelectedIndex * 10;

            _busyMdaBrightness = true;
            MdaBrightnessApplyButton.IsEnabled = false;
            try
            {
                await _applyMdaBrightnessAsync(MdaBrightnessActiveCheck.IsChecked == true, percent);
            }
            finally
            {
                _busyMdaBrightness = false;
                MdaBrightnessApplyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checkboxes are enabled one by one, while the Apply button needs at least one known flag.
        /// Known flags are shown as-is and unknown ones unchecked.
        /// </summary>
        private void RefreshFeaturesUi()
        {
            bool available = _initialDistanceToEmpty.HasValue
                || _initialWelcomeMessage.HasValue
                || _initialFuelStandstill.HasValue;

            DistanceToEmptyCheck.IsEnabled = _initialDistanceToEmpty.HasValue;
            WelcomeMessageFeatureCheck.IsEnabled = _initialWelcomeMessage.HasValue;
            FuelStandstillCheck.IsEnabled = _initialFuelStandstill.HasValue;
            FeaturesApplyButton.IsEnabled = available;

            if (!available)
            {
                FeaturesStatusText.Text = L("cluster.mfdsettings.frost_unavailable", "Not available - connect to the cluster or open a dump file first.");
                return;
            }

            DistanceToEmptyCheck.IsChecked = _initialDistanceToEmpty ?? false;
            WelcomeMessageFeatureCheck.IsChecked = _initialWelcomeMessage ?? false;
            FuelStandstillCheck.IsChecked = _initialFuelStandstill ?? false;
            FeaturesStatusText.Text = L("cluster.mfdsettings.features_raw", "Raw: 0x416 bit 0x20, 0x417, 0x42E");
        }

        /// <summary>
        /// The button's IsEnabled doubles as the availability test. The refresh disables it when no
        /// flag is known, and it is also disabled while a call is pending.
        /// </summary>
        private async void FeaturesApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyFeatures || !FeaturesApplyButton.IsEnabled)
            {
                return;
            }

            _busyFeatures = true;
            FeaturesApplyButton.IsEnabled = false;
            try
            {
                await _applyFeaturesAsync(
                    DistanceToEmptyCheck.IsChecked == true,
                    WelcomeMessageFeatureCheck.IsChecked == true,
                    FuelStandstillCheck.IsChecked == true);
            }
            finally
            {
                _busyFeatures = false;
                FeaturesApplyButton.IsEnabled = true;
            }
        }

        private async void ApplyAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyApplyAll)
            {
                return;
            }

            // Validate frost temp before touching anything else.
            if (_initialFrostActive.HasValue)
            {
                // Checked only when the frost row has an active flag. An invalid value aborts
                // before any callback runs, so this button never applies some rows and skips
                // others because of bad input.
                if (!int.TryParse(FrostWarningTempBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tempCheck) || tempCheck < 0 || tempCheck > 9)
                {
                    ThemedMessageBox.Show(this, L("cluster.mfdsettings.frost_invalid_temp", "Enter a whole number temperature from 0 to 9°C."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            _busyApplyAll = true;
            ApplyAllButton.IsEnabled = false;
            try
            {
                // Apply each available row in sequence.
                if (_initialFrostActive.HasValue
                    && _initialFrostTempC.HasValue
                    && int.TryParse(FrostWarningTempBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tempC))
                {
                    // The frost, MDA and features callbacks run in that order, each awaited before
                    // the next starts. If one throws, the later ones are skipped and the window
                    // stays open.
                    await _applyFrostWarningAsync(FrostWarningActiveCheck.IsChecked == true, tempC);
                }

                if (_initialMdaActive.HasValue && _initialMdaPercent.HasValue)
                {
                    await _applyMdaBrightnessAsync(
                        MdaBrightnessActiveCheck.IsChecked == true,
                        MdaBrightnessCombo.SelectedIndex * 10);
                }

                // Uses the same any-flag-known rule as RefreshFeaturesUi.
                if (_initialDistanceToEmpty.HasValue
                    || _initialWelcomeMessage.HasValue
                    || _initialFuelStandstill.HasValue)
                {
                    await _applyFeaturesAsync(
                        DistanceToEmptyCheck.IsChecked == true,
                        WelcomeMessageFeatureCheck.IsChecked == true,
                        FuelStandstillCheck.IsChecked == true);
                }

                // Reached only after every applicable callback has finished without throwing.
                Close();
            }
            finally
            {
                _busyApplyAll = false;
                // After a successful Close the window is no longer loaded, so the button is left
                // alone. After a failure it is re-enabled so the user can retry.
                if (IsLoaded)
                {
                    ApplyAllButton.IsEnabled = true;
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closes without invoking any callback, so unapplied edits are discarded.
            Close();
        }
    }
}
