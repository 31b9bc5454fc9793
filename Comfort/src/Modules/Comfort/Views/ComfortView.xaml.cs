/*
 * Code-behind for a WPF UserControl that holds settings for locking, alarm, mirror, trunk, hatch,
 * vehicle type, market and an Easy CCM grid. The constructor loads the control's layout, and the
 * other methods are click, toggle and selection handlers tied to that layout by name. Every
 * handler body is empty, and the class declares no fields, so the handlers share no state and need
 * no order of calls.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Comfort;

namespace Comfort.Modules.Comfort.Views
{
    public partial class ComfortView : UserControl
    {
        /// <summary>
        /// Creating the view needs no arguments, which lets markup or a region host build it by
        /// type.
        /// </summary>
        public ComfortView()
        {
            // Builds the element tree from the paired XAML and assigns its named elements; any
            // named element stays null until this runs.
            InitializeComponent();
        }

        // --- Mirror Fold / Window Closer ---
        private void ApplyWindowCloserButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyMirrorFoldButton_Click(object sender, RoutedEventArgs e) { }

        // --- Alarm extra params ---
        private void ApplyAlarmSoundTypeButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyAlarmDeviceButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyAlarmExtraSafeLockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyAlarmAutoGuardButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyMirrorFoldOver15Button_Click(object sender, RoutedEventArgs e) { }

        // --- Trunk from remote ---
        private void ApplyTrunkFromRemoteButton_Click(object sender, RoutedEventArgs e) { }

        // --- Door EEPROM expert apply ---
        private void ApplyDoorEepromPatchButton_Click(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// If this is attached to Selector.SelectionChanged, the RoutedEventArgs parameter is still
        /// accepted, because C# lets a handler take a base type of the delegate's argument type.
        /// </summary>
        private void SafeLockComboBox_SelectionChanged(object sender, RoutedEventArgs e) { }

        private void ApplyMirrorHeatingButton_Click(object sender, RoutedEventArgs e) { }

        private void ApplyUnlockHatchButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyHatchTypeButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyAutoLockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyAutoUnlockKeyOutButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplySafeLockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplySelectiveUnlockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyAutoRelockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyRemoteWithIgnButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyComfortRemoteButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyComfortDoorKeyButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyComfortHatchLockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyThatchamButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyInteriorMonitorButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyUltrasonicVolumeButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyHoodSwitchButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyHornOnLockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyHornOnUnlockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyFlashOnLockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyFlashOnUnlockButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyTrunkButtonButton_Click(object sender, RoutedEventArgs e) { }
        private void ApplyTrunkLockWithDoorsButton_Click(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Markup that names a handler needs a method with that exact name and a compatible
        /// signature, so renaming it here alone breaks the markup compile.
        /// </summary>
        private void ApplySteeringSideButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ApplyCarTypeButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ApplyBodyTypeButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ApplyMarketButton_Click(object sender, RoutedEventArgs e)
        {
        }

        // --- Easy CCM ---
        private void EasyCcmApplyButton_Click(object sender, RoutedEventArgs e) { }
        /// <summary>
        /// Toggle events such as Checked and Unchecked pass RoutedEventArgs, so one handler can
        /// serve both directions.
        /// </summary>
        private void EasyCcmBitToggle_Changed(object sender, RoutedEventArgs e) { }
        private void EasyCcmLongCell_Click(object sender, RoutedEventArgs e) { }
        /// <summary>
        /// A double-click delivers MouseButtonEventArgs, which derives from RoutedEventArgs, so
        /// this signature accepts it.
        /// </summary>
        private void EasyCcmLongCell_DoubleClick(object sender, RoutedEventArgs e) { }

        private void CloseButton_Click(object sender, RoutedEventArgs e) { }

        private void FunctionsTableButton_Click(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// TabControl selection changes bubble up as routed events, so this handler may also
        /// receive selection changes from controls nested inside a tab.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, RoutedEventArgs e) { }

        private void ManualRead_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The body is empty, so a click writes nothing; ManualRead_Click likewise reads nothing.
        /// </summary>
        private void ManualWrite_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
