/*
 * Shows a cluster's five-digit coding beside four option groups, each of which edits its own part
 * of those digits: the extras byte fills positions 1-2, the country variant position 3, the
 * service interval position 4 and the impulse selector position 5. The constructor takes the
 * values read from the cluster or dump and one write delegate per group. It works out which
 * options the profile allows, then fills every group from its read value while an initialization
 * flag keeps the change handlers quiet. After that, each toggle or radio change recomposes its
 * group's value and rewrites both the shared digit array and the coding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Cluster;
using Comfort.Core.Localization;
using Comfort.UI;

namespace Comfort.Modules.Cluster.Windows
{
    /// <summary>
    /// Detail view for a cluster's coding: Coding + WSC at the top with the
    /// info, wrench and main Apply actions, then grouped toggles/radios below
    /// (Extra options, Country variant, Distance impulse number, Service
    /// interval). Each group edits its own positions of the shared 5-digit
    /// coding and can be written back on its own. The Country group's
    /// "Germany" option only appears when the cluster's profile allows it.
    /// </summary>
    public partial class ClusterCodingWindow : Window
    {
        // Extra options byte layout: brakepad = bit 0 = 1, seatbelt = bit 1 = 2,
        // washer fluid = bit 2 = 4, secondary display = bit 4 = 16.
        private const byte BrakepadBit = 1;
        private const byte SeatbeltBit = 2;
        private const byte WasherFluidBit = 4;
        private const byte SecondaryDisplayBit = 16;

        /// <summary>
        /// Bits of the extras byte that ComposeExtraOptionsByte clears before rebuilding it. This
        /// mask also decides whether the secondary display toggle is shown at all. Bits outside the
        /// mask keep their read value, apart from those the toggles set explicitly.
        /// </summary>
        private readonly byte _extraOptionsMask;
        /// <summary>
        /// Set when the profile allows Germany. It both shows the Germany radio and lets a read
        /// country value of 0 select that radio.
        /// </summary>
        private readonly bool _allowsGermany;
        /// <summary>
        /// Set only when settings were passed and the profile's platform is A+ or SB. It relabels
        /// the bit 16 toggle as the door open warning and shows the lamp warning toggle for bit 8.
        /// </summary>
        private readonly bool _doorOptions;

        private readonly string _dumpLabel;
        /// <summary>
        /// Read values for each group; null means nothing was read. A null value disables that
        /// group's controls and makes its Apply and change handlers return early. These are
        /// readonly, so every compose starts again from the value as read, even after a write.
        /// </summary>
        private readonly byte? _initialExtraOptions;
        private readonly byte? _initialCountryVariant;
        private readonly byte? _initialImpulseSelector;
        private readonly byte? _initialServiceInterval;
        /// <summary>
        /// Per-group writers supplied by the caller. Each receives only its own composed byte,
        /// never the whole coding.
        /// </summary>
        private readonly Func<byte, Task> _applyExtraOptionsAsync;
        private readonly Func<byte, Task> _applyCountryVariantAsync;
        private readonly Func<byte, Task> _applyImpulseAsync;
        private readonly Func<byte, Task> _applyServiceIntervalAsync;
        /// <summary>
        /// Writer for the whole coding string, used by the top Apply. When it is null, that button
        /// only shows the not-implemented message.
        /// </summary>
        private readonly Func<string, Task>? _applyCodingAsync;

        /// <summary>
        /// Working copy of the five coding characters: index 0-1 extras, 2 country, 3 service, 4
        /// impulse. Only the group change handlers modify it. Each of them rewrites the whole
        /// coding box from it, so text typed into the box is replaced on the next group change.
        /// </summary>
        private readonly char[] _codingDigits;
        /// <summary>
        /// Per-button re-entry guards, each held while its delegate is awaited, so a second click
        /// during a write is ignored.
        /// </summary>
        private bool _busyExtraOptions;
        private bool _busyCountry;
        private bool _busyImpulse;
        private bool _busyService;
        private bool _busyTopApply;
        /// <summary>
        /// True until the constructor finishes. While it is set, the group change handlers return
        /// early, so checking controls to show the read values does not rewrite the coding box.
        /// </summary>
        private bool _initializing = true;

        /// <summary>
        /// Impulse choices for the connected cluster, indexed the same way as the five impulse
        /// radios.
        /// </summary>
        private readonly IReadOnlyList<ClusterImpulseOption> _impulseOptions;

        public ClusterCodingWindow(
            string dumpLabel,
            string initialCoding,
            string initialWsc,
            byte? extraOptions,
            byte? countryVariant,
            byte? impulseSelector,
            byte? serviceInterval,
            Func<byte, Task> applyExtraOptionsAsync,
            Func<byte, Task> applyCountryVariantAsync,
            Func<byte, Task> applyImpulseAsync,
            Func<byte, Task> applyServiceIntervalAsync,
            IReadOnlyList<ClusterImpulseOption>? impulseOptions = null,
            ClusterDumpReader? settings = null,
            Func<string, Task>? applyCodingAsync = null)
        {
            InitializeComponent();
            _dumpLabel = dumpLabel;
            _initialExtraOptions = extraOptions;
            _initialCountryVariant = countryVariant;
            _initialImpulseSelector = impulseSelector;
            _initialServiceInterval = serviceInterval;
            _applyExtraOptionsAsync = applyExtraOptionsAsync;
            _applyCountryVariantAsync = applyCountryVariantAsync;
            _applyImpulseAsync = applyImpulseAsync;
            _applyServiceIntervalAsync = applyServiceIntervalAsync;
            _applyCodingAsync = applyCodingAsync;
            // With no impulse list supplied, the Golf options are used.
            _impulseOptions = impulseOptions ?? ClusterCodingProfile.Golf;
            _extraOptionsMask = ClusterCodingProfile.ExtraOptionsMask(settings);
            _allowsGermany = ClusterCodingProfile.AllowsGermany(settings);
            // A null settings reader leaves door options off; otherwise the profile's platform
            // string must be A+ or SB.
            _doorOptions = settings is { } s
                && ClusterCodingProfile.Platform(s) is "A+" or "SB";
            // ApplyTexts reads the Germany, door and mask fields set just above, so it must run
            // after them. ConfigureImpulseOptions must follow ApplyTexts so that the profile's
            // impulse descriptions overwrite the fixed labels ApplyTexts puts on those radios.
            ApplyTexts();
            ConfigureImpulseOptions();
            // The boxes show the text exactly as given, while _codingDigits holds a normalized
            // copy. A short or non-numeric coding therefore displays as read until a group change
            // rewrites it.
            CodingTextBox.Text = initialCoding ?? "";
            WscTextBox.Text = initialWsc ?? "";
            _codingDigits = NormalizeCodingDigits(initialCoding);
            // Each Refresh sets its group's enabled state and checks the control matching the read
            // value. The change events this raises are ignored because _initializing is still
            // true.
            RefreshExtraOptionsUi();
            RefreshCountryUi();
            RefreshImpulseUi();
            RefreshServiceUi();
            _initializing = false;
        }

        /// <summary>
        /// Maps the coding text position by position onto exactly five digits. It trims first,
        /// copies a digit where one exists and uses '0' for a non-digit or a missing position;
        /// anything past the fifth character is dropped. For example " 12a4" becomes "12040", and
        /// null becomes "00000".
        /// </summary>
        private static char[] NormalizeCodingDigits(string? coding)
        {
            var text = (coding ?? "").Trim();
            var result = new char[5];
            for (int i = 0; i < 5; i++)
                result[i] = i < text.Length && char.IsDigit(text[i]) ? text[i] : '0';
            return result;
        }

        /// <summary>
        /// Looks up a localized string with a fallback and turns literal backslash escapes into
        /// real line breaks. The backslash-r-backslash-n pair is replaced first, because replacing
        /// backslash-n first would leave a stray backslash-r before each break.
        /// </summary>
        private static string L(string key, string fallback)
            => LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", System.Environment.NewLine);

        /// <summary>
        /// Sets every caption from localized strings and decides the visibility that depends on the
        /// profile: the Germany radio, the lamp warning toggle and the secondary display toggle.
        /// Impulse captions set here are replaced afterwards by ConfigureImpulseOptions.
        /// </summary>
        private void ApplyTexts()
        {
            Title = string.Format(L("cluster.coding.title", "Coding | {0}"), _dumpLabel);
            // The header repeats the formatted window title, so both carry the dump label.
            HeaderTextBlock.Text = Title;
            CloseButton.Content = L("common.close", "Close");
            TopHintText.Text = L("cluster.coding.top_hint", "Coding is real values read from the cluster and can be written back either here or via the sections below - both edit the same 5 positions. WSC is read-only for now (writing it back is not implemented).");
            CodingLabel.Text = L("cluster.coding.coding_label", "Coding");
            WscLabel.Text = L("cluster.coding.wsc_label", "WSC");
            InfoButton.Content = "ℹ";
            InfoButton.ToolTip = L("cluster.coding.info_btn", "Info");
            WscButton.Content = "🔧";
            WscButton.ToolTip = L("cluster.coding.wsc_btn", "WSC");
            ApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            ExtraOptionsTitleText.Text = L("cluster.coding.extra_options", "Extra options");
            BrakepadToggle.Content = "🛑  " + L("cluster.coding.brakepad", "Brakepad Warning");
            SeatbeltToggle.Content = "🔒  " + L("cluster.coding.seatbelt", "Seatbelt Warning (Driver seat)");
            WasherFluidToggle.Content = "💧  " + L("cluster.coding.washer_fluid", "Washer Fluid Warning");
            SecondaryDisplayToggle.Content = "🖥  " + L("cluster.coding.secondary_display", "Secondary Display (radio/navi)");
            SecondaryDisplayToggle.ToolTip = L("cluster.coding.secondary_display_hint", "Only takes effect on clusters with a full-size screen. On half-screen (FIS) or no-display clusters this bit has no visible effect, even though it's still writable.");
            ApplyExtraOptionsButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            CountryVariantTitleText.Text = L("cluster.coding.country_variant", "Country variant");
            CountryGermanyRadio.Content = L("cluster.coding.country.germany", "Germany");
            LampWarningToggle.Content = L("cluster.coding.lamp_warning", "Lamp warning");
            CountryGermanyRadio.Visibility = _allowsGermany ? Visibility.Visible : Visibility.Collapsed;
            LampWarningToggle.Visibility = _doorOptions ? Visibility.Visible : Visibility.Collapsed;
            // The secondary display toggle appears only when the mask covers bit 16. That matches
            // ComposeExtraOptionsByte, which sets that bit only under the same condition.
            SecondaryDisplayToggle.Visibility = (_extraOptionsMask & SecondaryDisplayBit) != 0 ? Visibility.Visible : Visibility.Collapsed;
            // On A+ and SB platforms the bit 16 toggle stands for the door open warning, so the
            // display-specific tooltip is removed.
            if (_doorOptions)
            {
                SecondaryDisplayToggle.Content = L("cluster.coding.door_warning", "Door open warning");
                SecondaryDisplayToggle.ToolTip = null;
            }
            CountryEuropeRadio.Content = L("cluster.coding.country.europe", "Europe");
            CountryUsaRadio.Content = L("cluster.coding.country.usa", "USA");
            CountryCanadaRadio.Content = L("cluster.coding.country.canada", "Canada");
            CountryGbRadio.Content = L("cluster.coding.country.gb", "Great Britain");
            CountryJapanRadio.Content = L("cluster.coding.country.japan", "Japan");
            CountrySaudiRadio.Content = L("cluster.coding.country.saudi", "Saudi Arabia");
            CountryAustraliaRadio.Content = L("cluster.coding.country.australia", "Australia");
            ApplyCountryButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            ImpulseTitleText.Text = L("cluster.coding.impulse", "Distance Impulse Number");
            ImpulseCanRadio.Content = L("cluster.coding.impulse.can", "Speed signal via CAN bus (3612)");
            Impulse4358Radio.Content = L("cluster.coding.impulse.4358", "1.4 AHW/AKQ with manual transmission (4358)");
            Impulse3528Radio.Content = L("cluster.coding.impulse.3528", "All other engines / automatic transmission (3528)");
            Impulse4146Radio.Content = L("cluster.coding.impulse.4146", "1.6 and 1.9 SDI with manual transmission (4146)");
            ImpulseOtherRadio.Content = L("cluster.coding.impulse.other", "Others (3648)");
            ApplyImpulseButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            ServiceIntervalTitleText.Text = L("cluster.coding.service_interval", "Service interval");
            ServiceQg0Radio.Content = L("cluster.coding.service.qg0", "PR Code: QG0 (fixed intervals, no oil level/temp sensor)");
            ServiceQg1Radio.Content = L("cluster.coding.service.qg1", "PR Code: QG1 (flexible intervals with oil level/temp sensor)");
            ServiceQg2Radio.Content = L("cluster.coding.service.qg2", "PR Code: QG2 (fixed intervals with oil level/temp sensor)");
            ServiceUsaRadio.Content = L("cluster.coding.service.usa", "USA/Canada (no service intervals)");
            ApplyServiceButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            BottomHintText.Text = L("cluster.coding.bottom_hint", "Info / WSC are not implemented yet - they don't have their own write logic (WSC is a live-only value, not a simple EEPROM byte like Coding).");
        }

        /// <summary>
        /// Enables or disables every extras toggle and its Apply button together, depending on
        /// whether a byte was read. With a value, each toggle is checked from its bit, and bit 8
        /// drives the lamp warning toggle. Example: 0x15 checks brakepad (1), washer fluid (4) and
        /// secondary display (16) and leaves seatbelt and lamp warning unchecked.
        /// </summary>
        private void RefreshExtraOptionsUi()
        {
            var hasValue = _initialExtraOptions.HasValue;
            BrakepadToggle.IsEnabled = hasValue;
            SeatbeltToggle.IsEnabled = hasValue;
            WasherFluidToggle.IsEnabled = hasValue;
            SecondaryDisplayToggle.IsEnabled = hasValue;
            LampWarningToggle.IsEnabled = hasValue;
            ApplyExtraOptionsButton.IsEnabled = hasValue;
            if (!hasValue)
            {
                ExtraOptionsStatusText.Text = L("cluster.coding.extra_options_unavailable", "Not available - connect to the cluster or open a dump file first.");
                return;
            }

            var value = _initialExtraOptions!.Value;
            BrakepadToggle.IsChecked = (value & BrakepadBit) != 0;
            SeatbeltToggle.IsChecked = (value & SeatbeltBit) != 0;
            WasherFluidToggle.IsChecked = (value & WasherFluidBit) != 0;
            SecondaryDisplayToggle.IsChecked = (value & SecondaryDisplayBit) != 0;
            LampWarningToggle.IsChecked = (value & 8) != 0;
            // The raw extras byte is shown in hex, unlike the other groups, which show decimal.
            ExtraOptionsStatusText.Text = string.Format(L("cluster.coding.extra_options_raw", "Raw byte at 0x144: 0x{0:X2}"), value);
        }

        /// <summary>
        /// Builds the byte to write from the read value (0 if none) and the toggle states.
        /// Brakepad, seatbelt and washer fluid are ORed in whenever checked, bit 16 only when the
        /// mask includes it, and bit 8 only on door-option platforms. Example: a read 0x15 with a
        /// mask covering bits 1, 2, 4 and 16 clears to 0, and with only seatbelt checked the result
        /// is 2.
        /// </summary>
        private byte ComposeExtraOptionsByte()
        {
            var value = _initialExtraOptions ?? 0;
            // Clear exactly the bits this platform lets us edit (and preserve
            // every other bit) before re-applying from the current toggle state.
            value = (byte)(value & ~_extraOptionsMask);
            if (BrakepadToggle.IsChecked == true) value |= BrakepadBit;
            if (SeatbeltToggle.IsChecked == true) value |= SeatbeltBit;
            if (WasherFluidToggle.IsChecked == true) value |= WasherFluidBit;
            if ((_extraOptionsMask & SecondaryDisplayBit) != 0 && SecondaryDisplayToggle.IsChecked == true) value |= SecondaryDisplayBit;
            if (_doorOptions && LampWarningToggle.IsChecked == true) value |= 8;
            return value;
        }

        private void ExtraOptionToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing || !_initialExtraOptions.HasValue) return;
            // Keep the shared 5-digit box in sync with the active toggles
            // (extras byte -> first 2 chars).
            var extraText = ComposeExtraOptionsByte().ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
            _codingDigits[0] = extraText[0];
            _codingDigits[1] = extraText[1];
            CodingTextBox.Text = new string(_codingDigits);
        }

        private async void ApplyExtraOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button stop overlapping writes. The finally restores both
            // even when the delegate throws, and the exception then continues out of this async
            // void handler.
            if (_busyExtraOptions) return;
            if (!_initialExtraOptions.HasValue) return;
            _busyExtraOptions = true;
            ApplyExtraOptionsButton.IsEnabled = false;
            try { await _applyExtraOptionsAsync(ComposeExtraOptionsByte()); }
            finally { _busyExtraOptions = false; ApplyExtraOptionsButton.IsEnabled = true; }
        }

        private void RefreshCountryUi()
        {
            var hasValue = _initialCountryVariant.HasValue;
            // Germany stays disabled unless the profile allows it, even when a value was read.
            CountryGermanyRadio.IsEnabled = hasValue && _allowsGermany;
            CountryEuropeRadio.IsEnabled = hasValue;
            CountryUsaRadio.IsEnabled = hasValue;
            CountryCanadaRadio.IsEnabled = hasValue;
            CountryGbRadio.IsEnabled = hasValue;
            CountryJapanRadio.IsEnabled = hasValue;
            CountrySaudiRadio.IsEnabled = hasValue;
            CountryAustraliaRadio.IsEnabled = hasValue;
            ApplyCountryButton.IsEnabled = hasValue;
            if (!hasValue)
            {
                CountryStatusText.Text = L("cluster.coding.country_unavailable", "Not available - connect to the cluster or open a dump file first.");
                return;
            }

            // Read values map to the radios from 0 Germany to 7 Australia. A 0 without Germany
            // allowed, or any value above 7, checks nothing here; ComposeCountryByte then falls
            // back to the read value if no radio is checked.
            var radio = _initialCountryVariant switch
            {
                0 => _allowsGermany ? CountryGermanyRadio : null,
                1 => CountryEuropeRadio,
                2 => CountryUsaRadio,
                3 => CountryCanadaRadio,
                4 => CountryGbRadio,
                5 => CountryJapanRadio,
                6 => CountrySaudiRadio,
                7 => CountryAustraliaRadio,
                _ => null,
            };
            if (radio != null)
                radio.IsChecked = true;
            CountryStatusText.Text = string.Format(L("cluster.coding.country_raw", "Raw byte at 0x143: {0}"), _initialCountryVariant!.Value);
        }

        private byte ComposeCountryByte()
        {
            // The reverse of RefreshCountryUi: Germany is 0, Europe 1 .. Australia 7. With no radio
            // checked the read value is kept, or 0 when there is none.
            var radios = new[] { CountryGermanyRadio, CountryEuropeRadio, CountryUsaRadio, CountryCanadaRadio,
                CountryGbRadio, CountryJapanRadio, CountrySaudiRadio, CountryAustraliaRadio };
            // Array position is the value written, so a checked Canada radio at index 3 yields 3.
            var index = Array.FindIndex(radios, r => r.IsChecked == true);
            return index >= 0 ? (byte)index : _initialCountryVariant ?? 0;
        }

        private void CountryRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing || !_initialCountryVariant.HasValue) return;
            // Country goes into the third digit. '0' plus the index gives '0' to '7'; for example,
            // Japan writes '5'.
            _codingDigits[2] = (char)('0' + ComposeCountryByte());
            CodingTextBox.Text = new string(_codingDigits);
        }

        private async void ApplyCountryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyCountry) return;
            // Same guard pattern as the extras Apply; a group with no read value never writes.
            if (!_initialCountryVariant.HasValue) return;
            _busyCountry = true;
            ApplyCountryButton.IsEnabled = false;
            try { await _applyCountryVariantAsync(ComposeCountryByte()); }
            finally { _busyCountry = false; ApplyCountryButton.IsEnabled = true; }
        }

        private void RefreshImpulseUi()
        {
            var hasValue = _initialImpulseSelector.HasValue;
            ImpulseCanRadio.IsEnabled = hasValue;
            Impulse4358Radio.IsEnabled = hasValue;
            Impulse3528Radio.IsEnabled = hasValue;
            Impulse4146Radio.IsEnabled = hasValue;
            ImpulseOtherRadio.IsEnabled = hasValue;
            ApplyImpulseButton.IsEnabled = hasValue;
            if (!hasValue)
            {
                ImpulseStatusText.Text = L("cluster.coding.impulse_unavailable", "Not available - connect to the cluster or open a dump file first.");
                return;
            }

            // Each option's radio is tagged with its own selector value (0 =
            // CAN), so checking the one whose value matches the read selector.
            var impulse = _initialImpulseSelector!.Value;
            // Matching by tag rather than by position works however many rows
            // ConfigureImpulseOptions left visible. A selector that no option carries leaves every
            // radio unchecked.
            var radio = ImpulseRadios.FirstOrDefault(r => r.Tag is byte value && value == impulse);
            if (radio != null)
                radio.IsChecked = true;
            ImpulseStatusText.Text = string.Format(L("cluster.coding.impulse_raw", "Raw selector at 0x141: {0}"), _initialImpulseSelector!.Value);
        }

        /// <summary>
        /// Fixed order of the five impulse radios, matching the indexes of _impulseOptions; a new
        /// array is built on each access.
        /// </summary>
        private RadioButton[] ImpulseRadios
            => new[] { ImpulseCanRadio, Impulse4358Radio, Impulse3528Radio, Impulse4146Radio, ImpulseOtherRadio };

        /// <summary>
        /// Trims the fixed 5-radio Impulse panel down to just the options
        /// supplied for the connected cluster (defaulting to
        /// <see cref="ClusterCodingProfile.Golf"/>), hiding the unused rows.
        /// </summary>
        private void ConfigureImpulseOptions()
        {
            // Rows past the option count are collapsed and given a null tag, so neither
            // RefreshImpulseUi nor ComposeImpulseSelector can match them. Options beyond the fifth
            // have no radio and are ignored.
            for (int i = 0; i < ImpulseRadios.Length; i++)
            {
                var radio = ImpulseRadios[i];
                radio.Visibility = i < _impulseOptions.Count ? Visibility.Visible : Visibility.Collapsed;
                radio.Tag = i < _impulseOptions.Count ? (object)_impulseOptions[i].Selector : null;
                if (i < _impulseOptions.Count)
                    radio.Content = _impulseOptions[i].Description;
            }
        }

        private byte ComposeImpulseSelector()
        {
            var checkedRadio = ImpulseRadios.FirstOrDefault(r => r.IsChecked == true);
            // Uses the checked radio's tag when it is a byte. With no radio checked, or a tag of
            // another type, it falls back to the read selector, or 0 when there is none.
            return checkedRadio?.Tag is byte value ? value : _initialImpulseSelector ?? 0;
        }

        private void ImpulseRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing || !_initialImpulseSelector.HasValue) return;
            // Digit 5 of the shared box is the impulse selector.
            _codingDigits[4] = (char)('0' + ComposeImpulseSelector());
            CodingTextBox.Text = new string(_codingDigits);
        }

        private async void ApplyImpulseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyImpulse) return;
            // Same guard pattern as the other group Apply buttons.
            if (!_initialImpulseSelector.HasValue) return;
            _busyImpulse = true;
            ApplyImpulseButton.IsEnabled = false;
            try { await _applyImpulseAsync(ComposeImpulseSelector()); }
            finally { _busyImpulse = false; ApplyImpulseButton.IsEnabled = true; }
        }

        private void RefreshServiceUi()
        {
            var hasValue = _initialServiceInterval.HasValue;
            ServiceQg0Radio.IsEnabled = hasValue;
            ServiceQg1Radio.IsEnabled = hasValue;
            ServiceQg2Radio.IsEnabled = hasValue;
            ServiceUsaRadio.IsEnabled = hasValue;
            ApplyServiceButton.IsEnabled = hasValue;
            if (!hasValue)
            {
                ServiceStatusText.Text = L("cluster.coding.service_unavailable", "Not available - connect to the cluster or open a dump file first.");
                return;
            }

            // Values 0 to 3 map to QG0, QG1, QG2 and USA/Canada. Any other read value checks
            // nothing, and ComposeServiceByte then falls back to that value.
            var radio = _initialServiceInterval!.Value switch
            {
                0 => ServiceQg0Radio,
                1 => ServiceQg1Radio,
                2 => ServiceQg2Radio,
                3 => ServiceUsaRadio,
                _ => null,
            };
            if (radio != null)
                radio.IsChecked = true;
            ServiceStatusText.Text = string.Format(L("cluster.coding.service_raw", "Raw byte at 0x142: {0}"), _initialServiceInterval!.Value);
        }

        private byte ComposeServiceByte()
        {
            // The reverse of RefreshServiceUi: QG0 0, QG1 1, QG2 2, USA/Canada 3; with no radio
            // checked the read value is kept, or 0 when there is none.
            var radios = new[] { ServiceQg0Radio, ServiceQg1Radio, ServiceQg2Radio, ServiceUsaRadio };
            // Array position is the value written, so a checked QG2 radio yields 2.
            var index = Array.FindIndex(radios, r => r.IsChecked == true);
            return index >= 0 ? (byte)index : _initialServiceInterval ?? 0;
        }

        private void ServiceRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing || !_initialServiceInterval.HasValue) return;
            // Service goes into the fourth digit; for example, USA/Canada writes '3'.
            _codingDigits[3] = (char)('0' + ComposeServiceByte());
            CodingTextBox.Text = new string(_codingDigits);
        }

        private async void ApplyServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busyService) return;
            // Same guard pattern as the other group Apply buttons.
            if (!_initialServiceInterval.HasValue) return;
            _busyService = true;
            ApplyServiceButton.IsEnabled = false;
            try { await _applyServiceIntervalAsync(ComposeServiceByte()); }
            finally { _busyService = false; ApplyServiceButton.IsEnabled = true; }
        }

        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation happens before the busy flag is set, so a rejected coding never leaves
            // the button locked.
            if (_busyTopApply) return;
            // Only five digits that make a valid coding (at most 32767) are written; the box is
            // left as typed so it can be corrected.
            if (!ClusterSoftwareCoding.TryParse(CodingTextBox.Text, out var coding) || !coding.IsValid)
            {
                ThemedMessageBox.Show(this,
                    L("cluster.coding.invalid_coding", "Coding must be five digits, at most 32767."),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A window opened without a coding writer has no write path for the whole coding.
            if (_applyCodingAsync is null) { ShowNotImplemented(); return; }
            _busyTopApply = true;
            ApplyButton.IsEnabled = false;
            // The parsed coding's own string form is written, not the raw text from the box.
            try { await _applyCodingAsync(coding.ToString()); }
            finally { _busyTopApply = false; ApplyButton.IsEnabled = true; }
        }

        /// <summary>
        /// Shared by the Info and WSC buttons, and by the top Apply when no coding writer was
        /// given.
        /// </summary>
        private void ShowNotImplemented()
            => ThemedMessageBox.Show(this,
                L("cluster.coding.not_implemented", "Not implemented yet - needs a verified mapping from a bench cluster, not connected to a car."),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

        private void InfoButton_Click(object sender, RoutedEventArgs e) => ShowNotImplemented();
        private void WscButton_Click(object sender, RoutedEventArgs e) => ShowNotImplemented();

        /// <summary>
        /// Closes without writing; any edit not sent through an Apply button is dropped.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
