/*
 * Modal picker listing the languages found in App.LangDir. It preselects the requested or current
 * language, or the first entry when that code is not in the list. Apply or a double-click stores
 * the selected code and closes with true, and Cancel closes with false.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Comfort;
using Comfort.Core.Localization;

namespace Comfort.Windows
{
    public partial class LanguagePickerWindow : Window
    {
        public string? SelectedLanguageCode { get; private set; }

        public LanguagePickerWindow(string? currentLang = null)
        {
            InitializeComponent();

            var languages = LocalizationManager.Instance.GetAvailableLanguages(App.LangDir);
            LangList.ItemsSource = languages;

            // SelectedValue matches an item by code. When no item has that code, SelectedItem
            // stays null and the first language is chosen instead.
            var selected = currentLang ?? LocalizationManager.Instance.CurrentLanguageCode;
            LangList.SelectedValue = selected;
            if (LangList.SelectedItem == null && languages.Count > 0)
                LangList.SelectedIndex = 0;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Becomes null when nothing is selected, for example when the list is empty.
            SelectedLanguageCode = LangList.SelectedValue as string;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void LangList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Apply_Click(sender, e);
        }
    }
}
