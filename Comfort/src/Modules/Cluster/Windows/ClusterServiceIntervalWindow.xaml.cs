/*
 * Shows a dialog for editing a service interval (days, minimum km, maximum km) and a warning
 * threshold, and passes the values to async callbacks supplied by the caller. The constructor
 * seeds the fields from the optional values that were read and picks a preset radio by matching
 * exact triples. It then fills the boxes, and only after that sets _initialized, so the change
 * handlers ignore events raised during setup. Text boxes and up/down buttons write into the same
 * int fields that ApplyButton_Click later sends. _busy and the two confirmed flags decide whether
 * Apply is enabled, through RefreshMode.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Localization;

namespace Comfort.Modules.Cluster.Windows;

public partial class ClusterServiceIntervalWindow : Window
{
    private readonly string _dumpLabel;
    /// <summary>
    /// True only when min, max and days were all supplied; it decides whether Apply sends the
    /// interval at all.
    /// </summary>
    private readonly bool _modeConfirmed;
    /// <summary>
    /// True when a warning threshold was supplied; it decides whether Apply sends the threshold.
    /// </summary>
    private readonly bool _warningConfirmed;
    /// <summary>
    /// Preset modes call this with (maxKm, days); Individual mode calls the next callback with
    /// (minKm, maxKm, days).
    /// </summary>
    private readonly Func<int, int, Task> _applyModeAsync;
    private readonly Func<int, int, int, Task> _applyIndividualAsync;
    private readonly Func<int, Task> _applyWarningAsync;

    /// <summary>
    /// Stays false until the constructor has set the radios and boxes, so the handlers don't react
    /// to that setup.
    /// </summary>
    private bool _initialized;
    private bool _busy;

    /// <summary>
    /// Defaults used when nothing was read; they equal the Fixed preset.
    /// </summary>
    private int _days = 365;
    private int _minKm = 15000;
    private int _maxKm = 15000;
    private int _warningKm = 3000;

    public ClusterServiceIntervalWindow(
        string dumpLabel,
        int? realMinKm,
        int? realMaxKm,
        int? realDays,
        int? realWarningKm,
        Func<int, int, Task> applyModeAsync,
        Func<int, int, int, Task> applyIndividualAsync,
        Func<int, Task> applyWarningAsync)
    {
        InitializeComponent();
        _dumpLabel = dumpLabel;
        _applyModeAsync = applyModeAsync;
        _applyIndividualAsync = applyIndividualAsync;
        _applyWarningAsync = applyWarningAsync;
        ApplyTexts();

        // A partial read (for example, days missing) leaves the mode unconfirmed, selects Fixed
        // and shows the defaults.
        if (realMinKm.HasValue && realMaxKm.HasValue && realDays.HasValue)
        {
            _modeConfirmed = true;
            _minKm = realMinKm.Value;
            _maxKm = realMaxKm.Value;
            _days = realDays.Value;

            // Only exact matches select a preset; for example, 30000/30000/365 matches none,
            // selects Individual and keeps the read numbers.
            if (realMinKm.Value == 15000 && realMaxKm.Value == 15000 && realDays.Value == 365)
            {
                FixedRadio.IsChecked = true;
            }
            else if (realMinKm.Value == 30000 && realMaxKm.Value == 30000 && realDays.Value == 730)
            {
                GasolineRadio.IsChecked = true;
            }
            else if (realMinKm.Value == 50000 && realMaxKm.Value == 50000 && realDays.Value == 730)
            {
                DieselRadio.IsChecked = true;
            }
            else
            {
                IndividualRadio.IsChecked = true;
            }
        }
        else
        {
            FixedRadio.IsChecked = true;
        }

        if (realWarningKm.HasValue)
        {
            _warningConfirmed = true;
            _warningKm = realWarningKm.Value;
        }

        // Runs before _initialized is set, so the TextChanged events raised here don't re-parse
        // into the fields.
        LoadValuesIntoBoxes();
        RefreshMode();
        _initialized = true;
    }

    /// <summary>
    /// Turns the escaped sequences in the translated text into real line breaks; "\\r\\n" is
    /// replaced first so that its "\\n" tail is not converted on its own.
    /// </summary>
    private static string L(string key, string fallback)
        => LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", System.Environment.NewLine);

    private void ApplyTexts()
    {
        Title = string.Format(L("cluster.serviceinterval.title", "Service interval | {0}"), _dumpLabel);
        HeaderTextBlock.Text = Title;
        ModeTitleText.Text = L("cluster.serviceinterval.mode_title", "Interval setting");
        FixedRadio.Content = L("cluster.serviceinterval.mode_fixed", "Fixed interval");
        IndividualRadio.Content = L("cluster.serviceinterval.mode_individual", "Individual");
        GasolineRadio.Content = L("cluster.serviceinterval.mode_gasoline", "Gasoline (Longlife)");
        DieselRadio.Content = L("cluster.serviceinterval.mode_diesel", "Diesel (Longlife)");
        ApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
        DaysLabel.Text = L("cluster.serviceinterval.days_label", "Time between service intervals:");
        DaysUnitLabel.Text = L("cluster.serviceinterval.days_unit", "days");
        MinKmLabel.Text = L("cluster.serviceinterval.min_km_label", "Distance between service intervals (minimum):");
        MinKmUnitLabel.Text = L("cluster.serviceinterval.km_unit", "km");
        MaxKmLabel.Text = L("cluster.serviceinterval.max_km_label", "Distance between service intervals (maximum):");
        MaxKmUnitLabel.Text = L("cluster.serviceinterval.km_unit", "km");
        WarningKmLabel.Text = L("cluster.serviceinterval.warning_km_label", "Threshold for \"Service in x km\" warning:");
        WarningKmUnitLabel.Text = L("cluster.serviceinterval.km_unit", "km");
    }

    private void RefreshNote()
    {
        // The confirmed text appears when either the interval or the threshold was read; the
        // example text appears only when neither was.
        UnverifiedNoteText.Text = _modeConfirmed || _warningConfirmed
            ? L("cluster.serviceinterval.confirmed_note", "All modes (Fixed/Gasoline/Diesel/Individual) and the warning threshold are read from the dump and confirmed - both reading and writing are real.")
            : L("cluster.serviceinterval.unverified_note_nodata", "Not available - connect to the cluster or open a dump file first. Showing an illustrative example.");
    }

    private void LoadValuesIntoBoxes()
    {
        DaysBox.Text = _days.ToString(CultureInfo.InvariantCulture);
        MinKmBox.Text = _minKm.ToString(CultureInfo.InvariantCulture);
        MaxKmBox.Text = _maxKm.ToString(CultureInfo.InvariantCulture);
        WarningKmBox.Text = _warningKm.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Selecting Individual matches none of the branches, so the current values (from the last
    /// preset or from the read) stay and become editable.
    /// </summary>
    private void ModeRadio_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized)
            return;

        if (FixedRadio.IsChecked == true)
        {
            _minKm = _maxKm = 15000;
            _days = 365;
        }
        else if (GasolineRadio.IsChecked == true)
        {
            _minKm = _maxKm = 30000;
            _days = 730;
        }
        else if (DieselRadio.IsChecked == true)
        {
            _minKm = _maxKm = 50000;
            _days = 730;
        }

        LoadValuesIntoBoxes();
        RefreshMode();
    }

    private void RefreshMode()
    {
        var individual = IndividualRadio.IsChecked == true;

        // The interval fields and their buttons are editable only in Individual mode, while the
        // warning threshold stays editable in every mode.
        DaysBox.IsReadOnly = !individual;
        MinKmBox.IsReadOnly = !individual;
        MaxKmBox.IsReadOnly = !individual;
        DaysUpButton.IsEnabled = DaysDownButton.IsEnabled = individual;
        MinKmUpButton.IsEnabled = MinKmDownButton.IsEnabled = individual;
        MaxKmUpButton.IsEnabled = MaxKmDownButton.IsEnabled = individual;

        WarningKmBox.IsReadOnly = false;
        WarningKmUpButton.IsEnabled = WarningKmDownButton.IsEnabled = true;

        // Apply needs at least one confirmed group and no apply in progress.
        ApplyButton.IsEnabled = (_modeConfirmed || _warningConfirmed) && !_busy;
        RefreshNote();
    }

    private void DaysBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_initialized)
            return;
        // If the text can't be parsed, the previous value is kept; for example, "12a" or an empty
        // box leaves _days unchanged.
        _days = (int)ParseOr(DaysBox.Text, _days);
    }

    private void MinKmBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_initialized)
            return;
        _minKm = (int)ParseOr(MinKmBox.Text, _minKm);
    }

    private void MaxKmBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_initialized)
            return;
        _maxKm = (int)ParseOr(MaxKmBox.Text, _maxKm);
    }

    private void WarningKmBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_initialized)
            return;
        _warningKm = (int)ParseOr(WarningKmBox.Text, _warningKm);
    }

    /// <summary>
    /// NumberStyles.Integer accepts a sign and surrounding whitespace but no decimal point, so "-5"
    /// gives -5 and "5.0" returns the fallback.
    /// </summary>
    private static double ParseOr(string? text, double fallback)
        => double.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Days step by 1 and kilometre values step by 500. Setting Text raises TextChanged, which
    /// parses the same number back.
    /// </summary>
    private void DaysUpButton_Click(object sender, RoutedEventArgs e)
    {
        _days += 1;
        DaysBox.Text = _days.ToString(CultureInfo.InvariantCulture);
    }

    private void DaysDownButton_Click(object sender, RoutedEventArgs e)
    {
        // Down steps clamp at 0; for example, 300 km minus 500 gives 0, not -200.
        _days = Math.Max(0, _days - 1);
        DaysBox.Text = _days.ToString(CultureInfo.InvariantCulture);
    }

    private void MinKmUpButton_Click(object sender, RoutedEventArgs e)
    {
        _minKm += 500;
        MinKmBox.Text = _minKm.ToString(CultureInfo.InvariantCulture);
    }

    private void MinKmDownButton_Click(object sender, RoutedEventArgs e)
    {
        _minKm = Math.Max(0, _minKm - 500);
        MinKmBox.Text = _minKm.ToString(CultureInfo.InvariantCulture);
    }

    private void MaxKmUpButton_Click(object sender, RoutedEventArgs e)
    {
        _maxKm += 500;
        MaxKmBox.Text = _maxKm.ToString(CultureInfo.InvariantCulture);
    }

    private void MaxKmDownButton_Click(object sender, RoutedEventArgs e)
    {
        _maxKm = Math.Max(0, _maxKm - 500);
        MaxKmBox.Text = _maxKm.ToString(CultureInfo.InvariantCulture);
    }

    private void WarningKmUpButton_Click(object sender, RoutedEventArgs e)
    {
        _warningKm += 500;
        WarningKmBox.Text = _warningKm.ToString(CultureInfo.InvariantCulture);
    }

    private void WarningKmDownButton_Click(object sender, RoutedEventArgs e)
    {
        _warningKm = Math.Max(0, _warningKm - 500);
        WarningKmBox.Text = _warningKm.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reentry is blocked by _busy, and Apply stays disabled while the callbacks are awaited.
    /// </summary>
    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        if (!_modeConfirmed && !_warningConfirmed)
            return;
        // The mode is read once before any await, so changing the radio during the apply does not
        // change which callback runs.
        var individual = IndividualRadio.IsChecked == true;
        _busy = true;
        RefreshMode();
        try
        {
            if (_modeConfirmed)
            {
                // Every preset has min equal to max, so the preset callback gets only max km and
                // days.
                if (individual)
                    await _applyIndividualAsync(_minKm, _maxKm, _days);
                else
                    await _applyModeAsync(_maxKm, _days);
            }
            // The threshold is sent after the interval, and an exception from the interval
            // callback skips it; the finally block still clears _busy and re-enables Apply.
            if (_warningConfirmed)
                await _applyWarningAsync(_warningKm);
        }
        finally
        {
            _busy = false;
            RefreshMode();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
