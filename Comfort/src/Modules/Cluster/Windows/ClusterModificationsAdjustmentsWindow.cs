/*
 * A modal dialog that shows a cluster's modifications and adjustments and writes the user's
 * choices back through callbacks the caller supplies. The constructor stores each section's
 * initial state and apply callback, fills the vehicle icon list, sets every label and then runs
 * one Refresh method per section. Each Refresh method enables its controls only when it has a
 * readable value, and where one is passed, an availability flag. The Apply button then goes
 * through the sections in a fixed order and awaits the callback of each enabled section before
 * closing the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Localization;

namespace Comfort.Modules.Cluster.Windows
{
    // Modal dialog for the cluster's activatable modifications and adjustments. Tri-state values
    // (null = unreadable) leave their control disabled with a note.
    public partial class ClusterModificationsAdjustmentsWindow : Window
    {
        /// <summary>Which needlesweep choice the user confirmed. The mapping to patch bytes lives in the
        /// caller's <c>applySweepAsync</c> callback.</summary>
        public enum NeedlesweepChoice { Off, Standard, LedStaging, Fullsweep }

        /// <summary>
        /// The order of these entries matters: the constructor adds them to the combo box in this
        /// order, so array index i is combo item i. RefreshVehicleIconUi relies on this when it
        /// turns a byte into a SelectedIndex.
        /// </summary>
        private static readonly (byte Value, string LabelKey, string FallbackLabel)[] VehicleIconOptions = new[]
        {
            ((byte)0x00, "cluster.patches.modifications.vehicle_icon_hatch", "Hatchback"),
            ((byte)0x42, "cluster.patches.modifications.vehicle_icon_estate", "Estate/Universal"),
            ((byte)0x3C, "cluster.patches.modifications.vehicle_icon_pickup", "Pickup")
        };

        /// <summary>
        /// Shown in the window title and header through the {0} placeholder of the title text.
        /// </summary>
        private readonly string _dumpLabel;

        // Needlesweep
        private readonly bool _standardAvailable, _ledStagingAvailable, _fullsweepAvailable, _offAvailable;
        /// <summary>
        /// The needlesweep state read from the cluster. RefreshNeedlesweepUi reads it once to
        /// preselect controls and build the status text, and nothing changes it after construction.
        /// </summary>
        private readonly NeedlesweepState _initialSweepState;
        /// <summary>
        /// The one callback that is not nullable. ApplyAllButton_Click calls it whenever the
        /// needlesweep checkbox is enabled, and that is so when at least one variant is available.
        /// </summary>
        private readonly Func<NeedlesweepChoice, Task> _applySweepAsync;

        // Cruise control
        private readonly bool _cruiseAvailable;
        private readonly bool? _initialCruiseActive;
        /// <summary>
        /// The caller must pass a callback whenever cruise is available and the initial value is
        /// non-null, because the apply step calls it through the null-forgiving operator in that
        /// case. The same rule holds for each other nullable callback and its initial value.
        /// </summary>
        private readonly Func<bool, Task>? _applyCruiseAsync;

        // Glow plug
        private readonly bool? _initialGlowPlugActive;
        private readonly Func<bool, Task>? _applyGlowPlugAsync;

        // Speed signal
        private readonly bool? _initialSpeedSignalActive;
        private readonly Func<bool, Task>? _applySpeedSignalAsync;

        // Auto transmission
        private readonly bool? _initialGearDisplayActive;
        private readonly bool? _initialBrakePedalActive;
        /// <summary>
        /// Takes the gear display flag first and the brake pedal flag second, the same order as the
        /// checkboxes in ApplyAllButton_Click.
        /// </summary>
        private readonly Func<bool, bool, Task>? _applyAutoTransmissionAsync;

        // Signal inputs
        private readonly bool? _initialOutsideTempActive;
        private readonly bool? _initialNaviActive;
        private readonly bool? _initialDoorStatusActive;
        /// <summary>
        /// Takes the arguments in the order outside temperature, navigation, door status. The
        /// constructor parameters list door status last as well, but navigation comes second here.
        /// </summary>
        private readonly Func<bool, bool, bool, Task>? _applySignalInputsAsync;

        // Vehicle body icon (FIS)
        private readonly byte? _initialVehicleIcon;
        private readonly Func<byte, Task>? _applyVehicleIconAsync;

        /// <summary>
        /// Set while ApplyAllButton_Click is awaiting callbacks, so a second click cannot start
        /// another apply run on top of the first.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// The order of steps matters. InitializeComponent must run before any named control is
        /// used, and the fields must be set before the Refresh calls because those methods read
        /// them. The icon items must be added before RefreshVehicleIconUi, which looks them up by
        /// index.
        /// </summary>
        public ClusterModificationsAdjustmentsWindow(
            string dumpLabel,
            bool standardAvailable, bool ledStagingAvailable, bool fullsweepAvailable, bool offAvailable,
            NeedlesweepState initialSweepState, Func<NeedlesweepChoice, Task> applySweepAsync,
            bool cruiseAvailable, bool? initialCruiseActive, Func<bool, Task>? applyCruiseAsync,
            bool? initialGlowPlugActive, Func<bool, Task>? applyGlowPlugAsync,
            bool? initialSpeedSignalActive, Func<bool, Task>? applySpeedSignalAsync,
            bool? initialGearDisplayActive, bool? initialBrakePedalActive, Func<bool, bool, Task>? applyAutoTransmissionAsync,
            bool? initialOutsideTempActive, bool? initialNaviActive, bool? initialDoorStatusActive,
            Func<bool, bool, bool, Task>? applySignalInputsAsync,
            byte? initialVehicleIcon, Func<byte, Task>? applyVehicleIconAsync)
        {
            InitializeComponent();
            _dumpLabel = dumpLabel;

            _standardAvailable = standardAvailable; _ledStagingAvailable = ledStagingAvailable;
            _fullsweepAvailable = fullsweepAvailable; _offAvailable = offAvailable;
            _initialSweepState = initialSweepState; _applySweepAsync = applySweepAsync;

            _cruiseAvailable = cruiseAvailable; _initialCruiseActive = initialCruiseActive; _applyCruiseAsync = applyCruiseAsync;
            _initialGlowPlugActive = initialGlowPlugActive; _applyGlowPlugAsync = applyGlowPlugAsync;
            _initialSpeedSignalActive = initialSpeedSignalActive; _applySpeedSignalAsync = applySpeedSignalAsync;
            _initialGearDisplayActive = initialGearDisplayActive; _initialBrakePedalActive = initialBrakePedalActive;
            _applyAutoTransmissionAsync = applyAutoTransmissionAsync;
            _initialOutsideTempActive = initialOutsideTempActive; _initialNaviActive = initialNaviActive;
            _initialDoorStatusActive = initialDoorStatusActive; _applySignalInputsAsync = applySignalInputsAsync;
            _initialVehicleIcon = initialVehicleIcon; _applyVehicleIconAsync = applyVehicleIconAsync;

            foreach (var option in VehicleIconOptions)
            {
                // The raw byte goes into Tag, so the apply step reads the value from the selected
                // item and not from its label.
                VehicleIconCombo.Items.Add(new ComboBoxItem { Content = L(option.LabelKey, option.FallbackLabel), Tag = option.Value });
            }

            ApplyTexts();
            RefreshNeedlesweepUi();
            RefreshCruiseControlUi();
            RefreshGlowPlugUi();
            RefreshSpeedSignalUi();
            RefreshAutoTransmissionUi();
            RefreshSignalInputsUi();
            RefreshVehicleIconUi();
        }

        /// <summary>
        /// Turns literal backslash escape sequences in translated text into real line breaks. The
        /// \r\n sequence is replaced first, because doing \n first would leave a stray literal \r
        /// in front of each line break.
        /// </summary>
        private static string L(string key, string fallback) =>
            LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);

        /// <summary>
        /// Uses the same message text for every section whose value could not be read.
        /// </summary>
        private string Unavailable() => L("cluster.mfdsettings.frost_unavailable", "Not available - connect to the cluster or open a dump file first.");

        /// <summary>
        /// Fills the {0} placeholder of the status format with the localized active or inactive
        /// word.
        /// </summary>
        private string StatusOf(bool active) => string.Format(L("cluster.patches.live_status", "Status: {0}"), active ? L("cluster.patches.status_active", "ACTIVE") : L("cluster.patches.status_inactive", "not active"));

        private void ApplyTexts()
        {
            // Title is set first because the header copies it in the next line.
            Title = string.Format(L("cluster.patches.modifications.adjustments_title", "Modifications and adjustments | {0}"), _dumpLabel);
            HeaderTextBlock.Text = Title;
            ApplyAllButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");

            // Needlesweep
            NeedlesweepTitle.Text = L("cluster.patches.modifications.needlesweep", "Needlesweep");
            NeedlesweepHint.Text = L("cluster.patches.modifications.needlesweep_hint", "only possible for specific ROM IDs");
            NeedlesweepActiveCheck.Content = L("cluster.patches.modifications.needlesweep_activate", "activate Needlesweep");
            NeedlesweepStandardRadio.Content = L("cluster.patches.modifications.needlesweep_standard", "Standard (speedo and rpm)");
            NeedlesweepLedStagingRadio.Content = L("cluster.patches.modifications.needlesweep_ledstaging", "inclusive LEDs (\"LED Staging\")");
            NeedlesweepFullsweepRadio.Content = L("cluster.patches.modifications.needlesweep_fullsweep", "incl. LEDs and Fuel- and Coolant (\"Fullsweep\")");

            // Cruise control
            CruiseControlTitle.Text = L("cluster.patches.modifications.cruise_control", "cruise control mod");
            CruiseControlCheck.Content = L("cluster.patches.modifications.cruise_control_check", "Cruise control LED only in active state");

            // Glow plug
            GlowPlugTitle.Text = L("cluster.patches.modifications.glow_plug", "glow plug light");
            GlowPlugHint.Text = L("cluster.patches.modifications.glow_plug_hint", "only necessary for diesel vehicles");
            GlowPlugCheck.Content = L("cluster.patches.modifications.glow_plug_check", "activate glow plug light");

            // Speed signal
            SpeedSignalTitle.Text = L("cluster.patches.modifications.speed_signal", "Speed signal");
            SpeedSignalHint.Text = L("cluster.patches.modifications.speed_signal_hint", "with this setting, cruise control does not work");
            SpeedSignalCheck.Content = L("cluster.patches.modifications.speed_signal_check", "Wheel speed instead of gearbox speed");

            // Auto transmission
            AutoTransmissionTitle.Text = L("cluster.patches.modifications.auto_transmission", "Automatic transmission");
            AutoTransmissionHint.Text = L("cluster.patches.modifications.auto_transmission_hint", "Only necessary for automatic transmissions");
            GearDisplayCheck.Content = L("cluster.patches.modifications.gear_display_check", "Display of gear selection in MFA");
            BrakePedalFisCheck.Content = L("cluster.patches.modifications.brake_pedal_fis_check", "Display \"press brake pedal\" in FIS");

            // Signal inputs
            SignalInputsTitle.Text = L("cluster.patches.modifications.signal_inputs", "Signal inputs");
            OutsideTempCanCheck.Content = L("cluster.patches.modifications.outside_temp_can_check", "Outside temperature via CAN bus");
            DoorStatusCanCheck.Content = L("cluster.patches.modifications.door_status_can_check", "Door status via CAN bus");
            NaviCanCheck.Content = L("cluster.patches.modifications.navi_can_check", "Navigation via CAN bus (instead of 3LB)");

            // Vehicle body icon
            VehicleIconTitle.Text = L("cluster.patches.modifications.vehicle_icon", "Vehicle body icon (FIS)");
            VehicleIconHint.Text = L(
                "cluster.patches.modifications.vehicle_icon_hint",
                "Only visible on full-screen FIS clusters. This byte is also tied to other vehicle-dependent inputs (per community notes) - double check other functions after changing it.");
        }

        /// <summary>
        /// Turns the initial sweep state and the three variant flags into the checkbox state, a
        /// preselected radio and a status line. _offAvailable does not change any control here and
        /// only chooses the status text for an unknown state.
        /// </summary>
        private void RefreshNeedlesweepUi()
        {
            // The off flag is left out on purpose. If only off were available, there would be no
            // variant to choose, so the whole section is disabled.
            bool anyAvailable = _standardAvailable || _ledStagingAvailable || _fullsweepAvailable;
            NeedlesweepActiveCheck.IsEnabled = anyAvailable;
            if (!anyAvailable)
            {
                NeedlesweepActiveCheck.IsChecked = false;
                NeedlesweepStandardRadio.IsEnabled = false;
                NeedlesweepLedStagingRadio.IsEnabled = false;
                NeedlesweepFullsweepRadio.IsEnabled = false;
                NeedlesweepStatusText.Text = L("cluster.patches.no_version_detected", "Connect to the cluster or open a dump file to see the patches available for your version.");
                // This early return skips UpdateNeedlesweepRadiosEnabled, so the radios stay
                // disabled even if the checkbox later changes.
                return;
            }

            switch (_initialSweepState)
            {
                case NeedlesweepState.Standard:
                    NeedlesweepActiveCheck.IsChecked = true;
                    NeedlesweepStandardRadio.IsChecked = true;
                    break;
                case NeedlesweepState.LedStaging:
                    NeedlesweepActiveCheck.IsChecked = true;
                    NeedlesweepLedStagingRadio.IsChecked = true;
                    break;
                case NeedlesweepState.Fullsweep:
                    NeedlesweepActiveCheck.IsChecked = true;
                    NeedlesweepFullsweepRadio.IsChecked = true;
                    break;
                case NeedlesweepState.Off:
                    NeedlesweepActiveCheck.IsChecked = false;
                    // No needlesweep patch active - default the radio pick to the first valid variant on
                    // this ROM.
                    if (_standardAvailable) NeedlesweepStandardRadio.IsChecked = true;
                    else if (_ledStagingAvailable) NeedlesweepLedStagingRadio.IsChecked = true;
                    else if (_fullsweepAvailable) NeedlesweepFullsweepRadio.IsChecked = true;
                    break;
                // This branch covers Unknown and any other state. It sets the controls the same
                // way as Off, but the status text below differs.
                default: // Unknown
                    NeedlesweepActiveCheck.IsChecked = false;
                    if (_standardAvailable) NeedlesweepStandardRadio.IsChecked = true;
                    else if (_ledStagingAvailable) NeedlesweepLedStagingRadio.IsChecked = true;
                    else if (_fullsweepAvailable) NeedlesweepFullsweepRadio.IsChecked = true;
                    break;
            }

            // For an unknown state, the note is shown only when off is not available. For example,
            // if the state is unknown and _offAvailable is false, the text warns that turning
            // needlesweep off leaves the current bytes as they are. If _offAvailable is true, the
            // text is empty.
            NeedlesweepStatusText.Text = _initialSweepState switch
            {
                NeedlesweepState.Standard => $"{L("cluster.patches.status_active", "ACTIVE")}: Standard",
                NeedlesweepState.LedStaging => $"{L("cluster.patches.status_active", "ACTIVE")}: LED Staging",
                NeedlesweepState.Fullsweep => $"{L("cluster.patches.status_active", "ACTIVE")}: Fullsweep",
                NeedlesweepState.Off => L("cluster.patches.status_inactive", "not active"),
                _ => _offAvailable ? "" : L("cluster.patches.modifications.needlesweep_no_revert", "Note: turning this off does not restore the factory startup animation - it just leaves the current bytes untouched.")
            };
            UpdateNeedlesweepRadiosEnabled();
        }

        /// <summary>
        /// Event handler that keeps the radios in step with the checkbox each time it is ticked or
        /// cleared.
        /// </summary>
        private void NeedlesweepActiveCheck_Changed(object sender, RoutedEventArgs e) => UpdateNeedlesweepRadiosEnabled();

        /// <summary>
        /// A radio is enabled only when the checkbox is ticked and that variant exists on this ROM.
        /// For example, if the box is ticked and only Fullsweep is available, just the Fullsweep
        /// radio is enabled. A cleared box disables all three radios but keeps their checked state.
        /// </summary>
        private void UpdateNeedlesweepRadiosEnabled()
        {
            bool active = NeedlesweepActiveCheck.IsChecked == true;
            NeedlesweepStandardRadio.IsEnabled = active && _standardAvailable;
            NeedlesweepLedStagingRadio.IsEnabled = active && _ledStagingAvailable;
            NeedlesweepFullsweepRadio.IsEnabled = active && _fullsweepAvailable;
        }

        /// <summary>
        /// Unlike the other single-flag sections, this one also needs the separate _cruiseAvailable
        /// flag.
        /// </summary>
        private void RefreshCruiseControlUi()
        {
            CruiseControlCheck.IsEnabled = _cruiseAvailable && _initialCruiseActive is not null;
            // Cruise control needs both the availability flag and a readable value. When the value
            // is null, the checkbox is disabled.
            if (!_cruiseAvailable || _initialCruiseActive is null)
            {
                CruiseControlStatusText.Text = Unavailable();
                return;
            }
            CruiseControlCheck.IsChecked = _initialCruiseActive.Value;
            CruiseControlStatusText.Text = StatusOf(_initialCruiseActive.Value);
        }

        /// <summary>
        /// The same pattern is used for the glow plug and the speed signal. A null value disables
        /// the checkbox and shows the unavailable message, and otherwise the checkbox and the
        /// status line both show the value read.
        /// </summary>
        private void RefreshGlowPlugUi()
        {
            GlowPlugCheck.IsEnabled = _initialGlowPlugActive is not null;
            if (_initialGlowPlugActive is null) { GlowPlugStatusText.Text = Unavailable(); return; }
            GlowPlugCheck.IsChecked = _initialGlowPlugActive.Value;
            GlowPlugStatusText.Text = StatusOf(_initialGlowPlugActive.Value);
        }

        private void RefreshSpeedSignalUi()
        {
            SpeedSignalCheck.IsEnabled = _initialSpeedSignalActive is not null;
            if (_initialSpeedSignalActive is null) { SpeedSignalStatusText.Text = Unavailable(); return; }
            SpeedSignalCheck.IsChecked = _initialSpeedSignalActive.Value;
            SpeedSignalStatusText.Text = StatusOf(_initialSpeedSignalActive.Value);
        }

        private void RefreshAutoTransmissionUi()
        {
            // The section counts as available when either value is readable. Each checkbox is
            // still enabled on its own.
            bool available = _initialGearDisplayActive is not null || _initialBrakePedalActive is not null;
            GearDisplayCheck.IsEnabled = _initialGearDisplayActive is not null;
            BrakePedalFisCheck.IsEnabled = _initialBrakePedalActive is not null;
            if (!available) { AutoTransmissionStatusText.Text = Unavailable(); return; }
            // A value that could not be read shows as a cleared, disabled box. The apply step
            // still passes false for it. For example, if gear is null and brake is true, apply
            // sends (false, brake box state).
            GearDisplayCheck.IsChecked = _initialGearDisplayActive ?? false;
            BrakePedalFisCheck.IsChecked = _initialBrakePedalActive ?? false;
            AutoTransmissionStatusText.Text = "";
        }

        private void RefreshSignalInputsUi()
        {
            // Unlike the automatic transmission section, all three inputs must be readable,
            // because they are applied together in one callback. If any one is null, all three
            // boxes are disabled.
            bool available = _initialOutsideTempActive is not null && _initialNaviActive is not null && _initialDoorStatusActive is not null;
            OutsideTempCanCheck.IsEnabled = available;
            NaviCanCheck.IsEnabled = available;
            DoorStatusCanCheck.IsEnabled = available;
            if (!available) { SignalInputsStatusText.Text = Unavailable(); return; }
            // The null-forgiving operators rely on the all-three check above.
            OutsideTempCanCheck.IsChecked = _initialOutsideTempActive!.Value;
            NaviCanCheck.IsChecked = _initialNaviActive!.Value;
            DoorStatusCanCheck.IsChecked = _initialDoorStatusActive!.Value;
            SignalInputsStatusText.Text = "";
        }

        private void RefreshVehicleIconUi()
        {
            VehicleIconCombo.IsEnabled = _initialVehicleIcon is not null;
            if (_initialVehicleIcon is null) { VehicleIconStatusText.Text = Unavailable(); return; }

            // Matches the read byte against the table. For example, 0x3C is found at index 2, so
            // the third combo item is selected and no status text is shown.
            int index = Array.FindIndex(VehicleIconOptions, o => o.Value == _initialVehicleIcon.Value);
            if (index >= 0)
            {
                VehicleIconCombo.SelectedIndex = index;
                VehicleIconStatusText.Text = "";
                return;
            }
            // Unknown value - add a temporary entry so the current byte is still shown, and say so.
            VehicleIconCombo.Items.Add(new ComboBoxItem
            {
                Content = string.Format(L("cluster.patches.modifications.vehicle_icon_custom", "Current value (0x{0:X2})"), _initialVehicleIcon.Value),
                Tag = _initialVehicleIcon.Value
            });
            // The new item is last, so for a byte such as 0x10 the combo gets a fourth entry
            // labeled with 0x10 at index 3, and that entry is selected. Its Tag holds the same
            // byte, so applying without changing the selection writes the byte back unchanged.
            VehicleIconCombo.SelectedIndex = VehicleIconCombo.Items.Count - 1;
            VehicleIconStatusText.Text = string.Format(L("cluster.patches.modifications.vehicle_icon_unknown", "Raw byte 0x{0:X2} doesn't match a known icon - it's kept as-is unless you pick a different one."), _initialVehicleIcon.Value);
        }

        /// <summary>
        /// The sections are applied one after another, each awaited before the next starts, and a
        /// section is skipped when its control is disabled. If a callback throws, the later
        /// sections are not applied and Close is not reached, so the window stays open.
        /// </summary>
        private async void ApplyAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a click that arrives while an earlier apply run is still awaiting.
            if (_busy) return;
            _busy = true;
            ApplyAllButton.IsEnabled = false;
            try
            {
                if (NeedlesweepActiveCheck.IsEnabled)
                {
                    // A cleared checkbox gives Off, even when _offAvailable is false. Otherwise
                    // the LED Staging radio is checked first, then Fullsweep, and anything else
                    // falls through to Standard.
                    var choice = NeedlesweepActiveCheck.IsChecked != true ? NeedlesweepChoice.Off
                        : NeedlesweepLedStagingRadio.IsChecked == true ? NeedlesweepChoice.LedStaging
                        : NeedlesweepFullsweepRadio.IsChecked == true ? NeedlesweepChoice.Fullsweep
                        : NeedlesweepChoice.Standard;
                    await _applySweepAsync(choice);
                }
                if (CruiseControlCheck.IsEnabled)
                    await _applyCruiseAsync!(CruiseControlCheck.IsChecked == true);
                if (GlowPlugCheck.IsEnabled)
                    await _applyGlowPlugAsync!(GlowPlugCheck.IsChecked == true);
                if (SpeedSignalCheck.IsEnabled)
                    await _applySpeedSignalAsync!(SpeedSignalCheck.IsChecked == true);
                // Runs when either checkbox is enabled, and passes the state of both boxes.
                if (GearDisplayCheck.IsEnabled || BrakePedalFisCheck.IsEnabled)
                    await _applyAutoTransmissionAsync!(GearDisplayCheck.IsChecked == true, BrakePedalFisCheck.IsChecked == true);
                if (OutsideTempCanCheck.IsEnabled && NaviCanCheck.IsEnabled && DoorStatusCanCheck.IsEnabled)
                    await _applySignalInputsAsync!(OutsideTempCanCheck.IsChecked == true, NaviCanCheck.IsChecked == true, DoorStatusCanCheck.IsChecked == true);
                // The pattern match reads the byte from the selected item's Tag. When no item is
                // selected, or the Tag is not a byte, no icon is written.
                if (VehicleIconCombo.IsEnabled && VehicleIconCombo.SelectedItem is ComboBoxItem item && item.Tag is byte val)
                    await _applyVehicleIconAsync!(val);
                // Closes only after every callback has finished without throwing.
                Close();
            }
            finally { _busy = false; if (IsLoaded) ApplyAllButton.IsEnabled = true; }
        }

        /// <summary>
        /// Closes without calling any callback, so nothing chosen in the dialog is applied.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
