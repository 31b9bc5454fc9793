/*
 * Modal dialog that asks which mode the app starts in: Comfort, Airbag or Cluster. Labels are
 * localized when the window is built. The Airbag button stays visible only if the current settings
 * unlock that mode. The caller can call SetLicensedGreeting before showing the window, then reads
 * SelectedMode after ShowDialog returns true.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Comfort.Core.Localization;
using Comfort.Core.Settings;

namespace Comfort.Windows;

public partial class StartupModeWindow : Window
{
    public StartupModeChoice? SelectedMode { get; private set; }

    public StartupModeWindow()
    {
        InitializeComponent();
        ApplyTexts();
    }

    /// <summary>
    /// A null or whitespace name hides the greeting. Otherwise the trimmed name is put into the
    /// localized welcome text and the greeting is shown.
    /// </summary>
    public void SetLicensedGreeting(string? licensedTo)
    {
        if (string.IsNullOrWhiteSpace(licensedTo))
        {
            GreetingTextBlock.Visibility = Visibility.Collapsed;
            GreetingTextBlock.Text = string.Empty;
            return;
        }

        GreetingTextBlock.Text = string.Format(
            L("startup.mode.greeting", "Welcome, {0}!"),
            licensedTo.Trim());
        GreetingTextBlock.Visibility = Visibility.Visible;
    }

    private void ApplyTexts()
    {
        Title = L("startup.mode.title", "Choose startup mode");
        HeaderTextBlock.Text = L("startup.mode.header", "What would you like to open?");
        HintTextBlock.Text = L("startup.mode.hint", "Choose how to start the app.");
        ComfortTitleTextBlock.Text = L("startup.mode.comfort", "Comfort");
        AirbagTitleTextBlock.Text = L("startup.mode.airbag", "Airbags");
        ClusterTitleTextBlock.Text = L("startup.mode.cluster", "Instrument cluster");
        // Checked only once, at construction, so a change to the settings later does not show or
        // hide the button while the window is open.
        if (!HiddenFeatureAccess.IsAirbagModeUnlocked(SettingsStore.Current))
            AirbagButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = L("startup.mode.cancel", "Exit");
    }

    private static string L(string key, string fallback)
    {
        return LocalizationManager.Instance.T(key, fallback);
    }

    /// <summary>
    /// SelectedMode is set before DialogResult, because setting DialogResult closes the modal
    /// window and the caller reads SelectedMode afterwards.
    /// </summary>
    private void Comfort_Click(object sender, RoutedEventArgs e)
    {
        SelectedMode = StartupModeChoice.Comfort;
        DialogResult = true;
    }

    private void Airbag_Click(object sender, RoutedEventArgs e)
    {
        SelectedMode = StartupModeChoice.Airbag;
        DialogResult = true;
    }

    private void Cluster_Click(object sender, RoutedEventArgs e)
    {
        SelectedMode = StartupModeChoice.Cluster;
        DialogResult = true;
    }

    /// <summary>
    /// SelectedMode stays null and ShowDialog returns false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
