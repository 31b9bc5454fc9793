/*
 * Lets the user pick one saved car profile from a modal list. Pick loads every profile from
 * ProfilesStore and returns null without showing anything when there are none. Otherwise it
 * returns the chosen profile, but only when the dialog closes with OK.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Localization;
using Comfort.Core.Profiles;

namespace Comfort.UI
{
    /// <summary>Small modal list of saved <see cref="CarProfile"/>s.</summary>
    public sealed partial class ProfilePickerDialog : Window
    {
        /// <summary>
        /// Kept in the same order as the names added to ProfilesList, so a list index selects the
        /// matching profile.
        /// </summary>
        private readonly List<CarProfile> _profiles;

        public CarProfile? SelectedProfile { get; private set; }

        private ProfilePickerDialog(List<CarProfile> profiles, string hint)
        {
            InitializeComponent();
            _profiles = profiles;

            var loc = LocalizationManager.Instance;
            Title = loc.T("profiles.picker.title", "Выбор профиля");
            HintText.Text = hint;
            OkButton.Content = loc.T("common.ok", "OK");
            CancelButton.Content = loc.T("common.cancel", "Отмена");

            foreach (var p in profiles)
                ProfilesList.Items.Add(p.Name);
        }

        private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // OK can be used only while a row is selected.
            OkButton.IsEnabled = ProfilesList.SelectedIndex >= 0;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            int i = ProfilesList.SelectedIndex;
            // An out-of-range index leaves SelectedProfile null, so Pick returns null even though
            // the dialog reports OK.
            if (i >= 0 && i < _profiles.Count)
                SelectedProfile = _profiles[i];
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>Shows the dialog and returns the chosen profile, or <c>null</c> on cancel / empty list.</summary>
        public static CarProfile? Pick(Window? owner, string hint)
        {
            var profiles = ProfilesStore.LoadAll();
            if (profiles.Count == 0)
                return null;
            var dlg = new ProfilePickerDialog(profiles, hint) { Owner = owner };
            return dlg.ShowDialog() == true ? dlg.SelectedProfile : null;
        }
    }
}
