/*
 * Shows the program version, the license state and the machine hash in a localized window. The
 * constructor creates the named XAML elements, fills their labels through L, and then fills the
 * values from one license validation result. That result comes from the result stored at startup,
 * or from a fresh evaluation when there is none. The block with the license request text and its
 * copy button appears only when the license is not valid, and the copy handler puts that text on
 * the clipboard.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Comfort;
using Comfort.UI;

namespace Comfort.Windows;

public partial class AboutProgramWindow : Window
{
    /// <summary>
    /// InitializeComponent must run first because ApplyTexts and LoadData write to elements that it
    /// creates.
    /// </summary>
    public AboutProgramWindow()
    {
        InitializeComponent();
        ApplyTexts();
        LoadData();
    }

    private void ApplyTexts()
    {
        Title = L("about.title", "About");
        HeaderTextBlock.Text = L("about.header", "About Program");
        HintTextBlock.Text = string.Empty;
        VersionLabelTextBlock.Text = L("about.version", "Version");
        StatusLabelTextBlock.Text = L("about.license.status", "License status");
        LicensedToLabelTextBlock.Text = L("about.license.name", "Licensed to");
        IssuedLabelTextBlock.Text = L("about.license.issued", "License created");
        ActivatedLabelTextBlock.Text = L("about.license.activated", "Activation date");
        ExpiresLabelTextBlock.Text = L("about.license.expires", "Valid until");
        LaunchesLabelTextBlock.Text = L("about.license.launches", "Launches");
        MachineHashLabelTextBlock.Text = L("about.machine.hash", "Machine hash");
        RequestLabelTextBlock.Text = L("about.request.title", "License request data");
        RequestHintTextBlock.Text = L("about.request.hint", "This block can be copied and sent to generate a license code later.");
        CopyRequestButton.Content = L("about.request.copy", "Copy request");
        CloseButton.Content = L("common.close", "Close");
    }

    private void LoadData()
    {
        // Tries the entry assembly's informational version, then its assembly version, then the
        // executing assembly's version, and finally "-". The entry assembly can be null, so each
        // step uses null-conditional access.
        var version = Assembly.GetEntryAssembly()
                           ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                           ?.InformationalVersion
                      ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
                      ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                      ?? "-";

        // Uses the startup result when present. Only when it is null does it evaluate the current
        // settings at the current UTC time, with persistUsageState set to false.
        var license = Comfort.Core.Licensing.LicenseManager.StartupResult
                      ?? Comfort.Core.Licensing.LicenseManager.Evaluate(
                          Comfort.Core.Settings.SettingsStore.Current,
                          DateTime.UtcNow,
                          persistUsageState: false);

        VersionValueTextBlock.Text = version;
        StatusValueTextBlock.Text = GetStatusText(license);
        // "-" is shown when there is no payload or the payload has no LicensedTo name.
        LicensedToValueTextBlock.Text = license.Payload?.LicensedTo ?? L("about.value.none", "-");
        IssuedValueTextBlock.Text = FormatDate(license.Payload?.IssuedAtUtc);
        ActivatedValueTextBlock.Text = FormatDate(license.ActivationAtUtc);
        ExpiresValueTextBlock.Text = FormatExpiry(license);
        LaunchesValueTextBlock.Text = FormatLaunches(license);
        // A valid license hides both the request block and the copy button. Any other status shows
        // them.
        var visibility = license.IsValid ? Visibility.Collapsed : Visibility.Visible;
        RequestBorder.Visibility = visibility;
        CopyRequestButton.Visibility = visibility;

        // The machine hash is set for every status, so it is visible even with a valid license.
        MachineHashValueTextBlock.Text = license.MachineInfo.MachineHash;

        // The request text is built only when the block is visible. With a valid license the text
        // box keeps whatever content the XAML gave it.
        if (!license.IsValid)
        {
            var requestInfo = Comfort.Core.Licensing.LicenseManager.CreateRequestInfo();
            RequestTextBox.Text = Comfort.Core.Licensing.LicenseManager.FormatRequestText(requestInfo);
        }
    }

    private string GetStatusText(Comfort.Core.Licensing.LicenseValidationResult result)
    {
        // Valid is split by payload kind: Trial gives the demo message and every other kind gives
        // the plain valid message. Any status not listed here falls back to the result's Detail
        // text, or "-" when Detail is null.
        return result.Status switch
        {
            Comfort.Core.Licensing.LicenseValidationStatus.NoLicense => L("about.status.no_license", "No license code stored."),
            Comfort.Core.Licensing.LicenseValidationStatus.Valid => result.Payload?.Kind == Comfort.Core.Licensing.LicenseKind.Trial
                ? L("about.status.valid_demo", "Demo license is ready.")
                : L("about.status.valid", "License is valid."),
            Comfort.Core.Licensing.LicenseValidationStatus.InvalidFormat => L("about.status.invalid_format", "License code format is invalid."),
            Comfort.Core.Licensing.LicenseValidationStatus.InvalidSignature => L("about.status.invalid_signature", "License signature is invalid."),
            Comfort.Core.Licensing.LicenseValidationStatus.PublicKeyNotConfigured => L("about.status.public_key_missing", "Public key for license verification is not configured yet."),
            Comfort.Core.Licensing.LicenseValidationStatus.HardwareMismatch => L("about.status.hardware_mismatch", "This license does not match the current computer."),
            Comfort.Core.Licensing.LicenseValidationStatus.Expired => L("about.status.expired", "License has expired."),
            Comfort.Core.Licensing.LicenseValidationStatus.LaunchLimitReached => L("about.status.launch_limit", "No launches are left for this license."),
            Comfort.Core.Licensing.LicenseValidationStatus.BlockedClockRollback => L("about.status.clock_block", "License is blocked because the system clock was moved back more than one day."),
            Comfort.Core.Licensing.LicenseValidationStatus.Blocked => L("about.status.blocked", "License is blocked."),
            _ => result.Detail ?? L("about.value.none", "-")
        };
    }

    /// <summary>
    /// Null gives "-". Otherwise the value is converted to local time and written with a fixed
    /// 24-hour pattern and the invariant culture, so the user's regional settings do not change the
    /// output.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        if (value == null)
            return L("about.value.none", "-");

        var local = value.Value.ToLocalTime();
        return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An effective expiry date wins. Without one, a payload duration such as 30 shows as "30
    /// day(s) from activation". With neither, the license is shown as unlimited.
    /// </summary>
    private string FormatExpiry(Comfort.Core.Licensing.LicenseValidationResult result)
    {
        if (result.EffectiveExpiryUtc != null)
            return FormatDate(result.EffectiveExpiryUtc);

        if (result.Payload?.DurationDays != null)
            return string.Format(L("about.value.duration_days", "{0} day(s) from activation"), result.Payload.DurationDays.Value);

        return L("about.value.unlimited", "Unlimited");
    }

    /// <summary>
    /// Without a payload the result is "-". With MaxLaunches 10 and LaunchesUsed 3 it gives "3 of
    /// 10 used", and with no limit it gives "3 used, unlimited".
    /// </summary>
    private string FormatLaunches(Comfort.Core.Licensing.LicenseValidationResult result)
    {
        if (result.Payload == null)
            return L("about.value.none", "-");

        if (result.Payload.MaxLaunches != null)
            return string.Format(
                L("about.value.launches_limited", "{0} of {1} used"),
                result.LaunchesUsed,
                result.Payload.MaxLaunches.Value);

        return string.Format(L("about.value.launches_unlimited", "{0} used, unlimited"), result.LaunchesUsed);
    }

    /// <summary>
    /// Translations may contain literal backslash-n sequences. "\\r\\n" is replaced first, because
    /// replacing "\\n" first would leave a literal backslash-r in front of each new line.
    /// </summary>
    private static string L(string key, string fallback)
    {
        return Comfort.Core.Localization.LocalizationManager.Instance
            .T(key, fallback)
            .Replace("\\r\\n", "\r\n")
            .Replace("\\n", Environment.NewLine);
    }

    /// <summary>
    /// Clipboard.SetText rejects null, so a null text becomes empty. Clipboard failures are caught
    /// and their message is shown as a warning instead of escaping the click handler.
    /// </summary>
    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(RequestTextBox.Text ?? string.Empty);
            ThemedMessageBox.Show(
                this,
                L("about.request.copied.body", "License request data was copied to the clipboard."),
                L("about.request.copied.title", "About"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(
                this,
                ex.Message,
                L("about.request.copy_error.title", "About"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
