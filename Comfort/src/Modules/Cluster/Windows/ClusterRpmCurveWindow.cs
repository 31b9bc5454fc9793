/*
 * Shows a four-point curve that maps rotational speed in rpm to needle stepper positions, as
 * editable text boxes and as a line chart. The constructor takes the curve passed in when both
 * arrays have four entries, and otherwise keeps a built-in example and disables applying. It keeps
 * a copy of the starting curve so that "from EEPROM" mode can restore it. In "individual" mode,
 * typing, example scaling and order checks change the working arrays, and each change refreshes
 * the boxes, the degree labels and the chart. Apply sends the working arrays to the delegate
 * supplied by the caller.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Comfort.Modules.Cluster.Windows;

/// <summary>
/// Diagnostics window for the rotational speed characteristic curve of the
/// cluster: four points mapping rpm to the stepper motor position of the needle.
/// Without real data an illustrative example curve is shown and applying is disabled.
/// </summary>
public partial class ClusterRpmCurveWindow : Window
{
    /// <summary>Needle degrees per stepper motor step.</summary>
    private const double DegreesPerStep = 0.0625;

    /// <summary>
    /// Text shown in the window title after the curve name.
    /// </summary>
    private readonly string _dumpLabel;
    /// <summary>
    /// True only when the caller supplied both real arrays with exactly four entries. It is the
    /// only thing that can enable the Apply button.
    /// </summary>
    private readonly bool _dataConfirmed;
    /// <summary>
    /// Called on Apply with the working rpm and step arrays. These are the live arrays, not copies.
    /// </summary>
    private readonly Func<double[], int[], Task> _applyAsync;

    /// <summary>
    /// Snapshot of the starting curve. "from EEPROM" mode restores from it, and the example buttons
    /// scale from it, so later edits do not change it.
    /// </summary>
    private double[] _rpmFromEeprom;
    private int[] _stepsFromEeprom;

    /// <summary>
    /// Working curve. Index 0 to 3 are the four points. This example is replaced when real data is
    /// passed in.
    /// </summary>
    private double[] _rpm = { 0, 838, 3960, 7375 };
    private int[] _steps = { 15, 443, 2152, 4020 };

    private bool _valuesVisible;
    private bool _initialized;
    private bool _busy;
    /// <summary>
    /// Set while LoadValuesIntoBoxes writes to the boxes, so that the TextChanged handler does not
    /// parse those writes back.
    /// </summary>
    private bool _loadingBoxes;

    public ClusterRpmCurveWindow(string dumpLabel, int[]? realRpm, int[]? realSteps,
        Func<double[], int[], Task> applyAsync)
    {
        InitializeComponent();

        _dumpLabel = dumpLabel;
        _applyAsync = applyAsync;

        // Real data is used only when both arrays are present and both have four entries.
        // Otherwise the example stays and _dataConfirmed stays false.
        if (realRpm != null && realRpm.Length == 4 && realSteps != null && realSteps.Length == 4)
        {
            _rpm = new double[] { realRpm[0], realRpm[1], realRpm[2], realRpm[3] };
            _steps = new int[] { realSteps[0], realSteps[1], realSteps[2], realSteps[3] };
            _dataConfirmed = true;
        }

        // Cloning keeps the snapshot apart from _rpm and _steps, which ValueBox_TextChanged
        // changes in place.
        _rpmFromEeprom = (double[])_rpm.Clone();
        _stepsFromEeprom = (int[])_steps.Clone();

        ApplyTexts();
        FromEepromRadio.IsChecked = true;
        LoadValuesIntoBoxes();
        RefreshMode();
        RedrawCurve();
        // This is set last, so events raised by the setup calls above are ignored by the handlers
        // that check _initialized.
        _initialized = true;
    }

    /// <summary>
    /// Turns literal "\r\n" and "\n" escape sequences in localized strings into real line breaks.
    /// The pair is replaced first so that its "\n" part is not replaced alone and a stray "\r" is
    /// not left behind.
    /// </summary>
    private static string L(string key, string fallback)
        => global::Comfort.Core.Localization.LocalizationManager.Instance.T(key, fallback)
            .Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);

    private void ApplyTexts()
    {
        Title = string.Format(L("cluster.rpmcurve.title",
            "Rotational Speed Characteristic curve | {0}"), _dumpLabel);
        HeaderTextBlock.Text = Title;
        ChartTitleText.Text = L("cluster.rpmcurve.chart_title", "Rotational Speed Characteristic curve");
        XAxisLabel.Text = L("cluster.rpmcurve.x_axis",
            "Rotational speed in rpm  →  Position of stepper motor (steps)");

        FromEepromRadio.Content = L("cluster.rpmcurve.from_eeprom", "from EEPROM");
        IndividualRadio.Content = L("cluster.rpmcurve.individual", "individual");
        ApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
        InfoButton.ToolTip = L("cluster.rpmcurve.info_btn", "Info");
        UnverifiedNoteText.Text = _dataConfirmed
            ? L("cluster.rpmcurve.confirmed_note",
                "This curve is read from the dump and confirmed by diffing test dumps - both reading and writing are real.")
            : L("cluster.rpmcurve.unverified_note_nodata",
                "Not available - connect to the cluster or open a dump file first. Showing an illustrative example.");

        ValuesTitleText.Text = L("cluster.rpmcurve.values_title", "Characteristic curve values");
        RpmRowLabel.Text = L("cluster.rpmcurve.rpm_row", "Rotational speed in rpm");
        StepsRowLabel.Text = L("cluster.rpmcurve.steps_row", "Needle position in steps");
        DegreesRowLabel.Text = L("cluster.rpmcurve.degrees_row", "Needle position in degrees");
        ExamplesLabel.Text = L("cluster.rpmcurve.examples", "Examples");

        Example5500Button.Content = "5500 rpm";
        Example7000Button.Content = "7000 rpm";
        Example7500Button.Content = "7500 rpm";
    }

    private void LoadValuesIntoBoxes()
    {
        _loadingBoxes = true;
        // The "0" format rounds rpm to whole numbers for display. For example, a scaled 795.4
        // shows as "795", while the array keeps the fraction.
        Rpm0Box.Text = _rpm[0].ToString("0", CultureInfo.InvariantCulture);
        Rpm1Box.Text = _rpm[1].ToString("0", CultureInfo.InvariantCulture);
        Rpm2Box.Text = _rpm[2].ToString("0", CultureInfo.InvariantCulture);
        Rpm3Box.Text = _rpm[3].ToString("0", CultureInfo.InvariantCulture);

        Step0Box.Text = _steps[0].ToString(CultureInfo.InvariantCulture);
        Step1Box.Text = _steps[1].ToString(CultureInfo.InvariantCulture);
        Step2Box.Text = _steps[2].ToString(CultureInfo.InvariantCulture);
        Step3Box.Text = _steps[3].ToString(CultureInfo.InvariantCulture);
        _loadingBoxes = false;

        RefreshDegrees();
    }

    /// <summary>
    /// Example: 443 steps × 0.0625 = 27.6875, which rounds to 27.7°.
    /// </summary>
    private static double StepsToDegrees(int steps) => Math.Round(steps * DegreesPerStep, 1);

    private void RefreshDegrees()
    {
        Degrees0Text.Text = StepsToDegrees(_steps[0]).ToString("0.0", CultureInfo.InvariantCulture) + "°";
        Degrees1Text.Text = StepsToDegrees(_steps[1]).ToString("0.0", CultureInfo.InvariantCulture) + "°";
        Degrees2Text.Text = StepsToDegrees(_steps[2]).ToString("0.0", CultureInfo.InvariantCulture) + "°";
        Degrees3Text.Text = StepsToDegrees(_steps[3]).ToString("0.0", CultureInfo.InvariantCulture) + "°";
    }

    private void SourceRadio_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;

        // Going back to EEPROM throws away all edits by restoring clones of the snapshot.
        // Switching to individual keeps the current values and only makes them editable.
        if (FromEepromRadio.IsChecked == true)
        {
            _rpm = (double[])_rpmFromEeprom.Clone();
            _steps = (int[])_stepsFromEeprom.Clone();
            LoadValuesIntoBoxes();
            RedrawCurve();
        }

        RefreshMode();
    }

    private void RefreshMode()
    {
        var editable = IndividualRadio.IsChecked == true;

        Rpm0Box.IsReadOnly = Rpm1Box.IsReadOnly = Rpm2Box.IsReadOnly = Rpm3Box.IsReadOnly = !editable;
        Step0Box.IsReadOnly = Step1Box.IsReadOnly = Step2Box.IsReadOnly = Step3Box.IsReadOnly = !editable;
        Example5500Button.IsEnabled = Example7000Button.IsEnabled = Example7500Button.IsEnabled = editable;

        // Apply needs three things: individual mode, confirmed real data, and no apply already
        // running.
        ApplyButton.IsEnabled = editable && _dataConfirmed && !_busy;

        // The button has three labels: "hide" while the values are shown, otherwise "change" in
        // individual mode or "show" in EEPROM mode.
        ToggleValuesButton.Content = _valuesVisible
            ? L("cluster.rpmcurve.hide_values", "Hide values")
            : editable
                ? L("cluster.rpmcurve.change_values", "Change characteristic curve values")
                : L("cluster.rpmcurve.show_values", "Show characteristic curve values");
    }

    private void ToggleValuesButton_Click(object sender, RoutedEventArgs e)
    {
        _valuesVisible = !_valuesVisible;
        ValuesCard.Visibility = _valuesVisible ? Visibility.Visible : Visibility.Collapsed;
        RefreshMode();
    }

    private void ValueBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // LoadValuesIntoBoxes also raises TextChanged. While it runs, in "from EEPROM" mode and
        // during construction this guard stops box text from being parsed back into the arrays.
        if (!_initialized || _loadingBoxes || IndividualRadio.IsChecked != true) return;

        // Values are read as the user types; the monotonic check fires on
        // LostFocus instead, where it doesn't fight mid-typing.
        _rpm[0] = ParseOr(Rpm0Box.Text, _rpm[0]);
        // Every box is parsed again on each keystroke. A box that does not parse keeps its
        // previous array value.
        _rpm[1] = ParseOr(Rpm1Box.Text, _rpm[1]);
        _rpm[2] = ParseOr(Rpm2Box.Text, _rpm[2]);
        _rpm[3] = ParseOr(Rpm3Box.Text, _rpm[3]);

        // Steps are parsed as doubles and then cast to int.
        _steps[0] = (int)ParseOr(Step0Box.Text, _steps[0]);
        _steps[1] = (int)ParseOr(Step1Box.Text, _steps[1]);
        _steps[2] = (int)ParseOr(Step2Box.Text, _steps[2]);
        _steps[3] = (int)ParseOr(Step3Box.Text, _steps[3]);

        RefreshDegrees();
        RedrawCurve();
    }

    private static double ParseOr(string text, double fallback)
    {
        // NumberStyles.Integer allows a sign and surrounding spaces but no decimal point or group
        // separators. So "12.5", "1,000" or an empty box fall back to the previous value.
        return double.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;
    }

    private void RpmBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The check runs only when an rpm box loses focus in individual mode, so partly typed
        // numbers are not corrected.
        if (!_initialized || IndividualRadio.IsChecked != true) return;

        EnforceRpmOrder();
    }

    /// <summary>
    /// Each point must be equal to or higher than the previous (more speed means
    /// a higher gauge position, never a lower one).
    /// </summary>
    private void EnforceRpmOrder()
    {
        // Each point is compared with the value before it after that value may already have been
        // raised, so corrections carry forward. Example: {0, 900, 800, 700} becomes {0, 900, 900,
        // 900}. Step values are not checked.
        var changed = false;
        for (var i = 1; i < _rpm.Length; i++)
        {
            if (_rpm[i] < _rpm[i - 1])
            {
                _rpm[i] = _rpm[i - 1];
                changed = true;
            }
        }

        if (!changed) return;

        LoadValuesIntoBoxes();
        RedrawCurve();
        global::Comfort.UI.ThemedMessageBox.Show(this,
            L("cluster.rpmcurve.order_warning",
                "Each point must be equal to or higher than the previous one - adjusted automatically."),
            Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ExampleButton_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the 5500 and 7000 buttons is treated as 7500.
        double targetMaxRpm = sender == Example5500Button ? 5500
            : sender == Example7000Button ? 7000
            : 7500;

        // The EEPROM curve is scaled to the chosen top speed; the first step
        // position stays as it is.
        var ratio = targetMaxRpm / Math.Max(_rpmFromEeprom[3], 1);

        _rpm = new[]
        {
            _rpmFromEeprom[0] * ratio,
            _rpmFromEeprom[1] * ratio,
            _rpmFromEeprom[2] * ratio,
            targetMaxRpm
        };
        // Scaled steps are cut down to whole numbers, not rounded.
        _steps = new[]
        {
            _stepsFromEeprom[0],
            (int)(_stepsFromEeprom[1] * ratio),
            (int)(_stepsFromEeprom[2] * ratio),
            (int)(_stepsFromEeprom[3] * ratio)
        };

        LoadValuesIntoBoxes();
        RedrawCurve();
    }

    // ---------- Chart ----------

    private void RedrawCurve()
    {
        ChartCanvas.Children.Clear();

        // The plot area starts at x = 34 and y = 10. Values are scaled so that the fourth point
        // sits in the top-right corner. Points above it fall outside the plot area.
        const double plotW = 356, plotH = 186;
        var maxRpm = Math.Max(_rpm[3], 1);
        var maxSteps = Math.Max(_steps[3], 1);

        // Example: with a top of 7375 rpm, 3960 rpm maps to x = 34 + 0.537 × 356 ≈ 225.2.
        double Xp(double rpm) => 34 + (rpm / maxRpm) * plotW;
        // Y is flipped because canvas y grows downward. Example: with a top of 4020 steps, 2152
        // steps maps to y = 196 − 0.535 × 186 ≈ 96.4.
        double Yp(double steps) => 10 + plotH - (steps / maxSteps) * plotH;

        // Grid
        for (var i = 0; i <= 4; i++)
        {
            // Five vertical and five horizontal grid lines split the plot into quarters, including
            // its edges.
            var gx = 34 + plotW * i / 4.0;
            ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = gx, Y1 = 10, X2 = gx, Y2 = 10 + plotH });
            var gy = 10 + plotH * i / 4.0;
            ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = 34, Y1 = gy, X2 = 34 + plotW, Y2 = gy });
        }

        // Axes
        var axisBrush = (Brush)FindResource("App.TextMuted");
        ChartCanvas.Children.Add(new Line { X1 = 34, Y1 = 10, X2 = 34, Y2 = 10 + plotH, Stroke = axisBrush, StrokeThickness = 1 });
        ChartCanvas.Children.Add(new Line { X1 = 34, Y1 = 10 + plotH, X2 = 34 + plotW, Y2 = 10 + plotH, Stroke = axisBrush, StrokeThickness = 1 });

        // Curve + points
        var pts = new PointCollection();
        for (var i = 0; i < 4; i++) pts.Add(new Point(Xp(_rpm[i]), Yp(_steps[i])));

        ChartCanvas.Children.Add(new Polyline
        {
            Points = pts,
            Stroke = (Brush)FindResource("App.Signal.Diff"),
            StrokeThickness = 2.5
        });

        foreach (var p in pts)
        {
            var dot = new Ellipse { Width = 6, Height = 6, Fill = (Brush)FindResource("App.Signal.Diff") };
            Canvas.SetLeft(dot, p.X - 3);
            Canvas.SetTop(dot, p.Y - 3);
            ChartCanvas.Children.Add(dot);
        }

        // Scale labels
        AddAxisLabel(0, 10 + plotH + 4, "0");
        // Only the origin and the two maxima are labelled. The rpm maximum is cut down to a whole
        // number.
        AddAxisLabel(34 + plotW - 10, 10 + plotH + 4, ((int)maxRpm).ToString(CultureInfo.InvariantCulture));
        AddAxisLabel(2, 8, maxSteps.ToString(CultureInfo.InvariantCulture));
    }

    private void AddAxisLabel(double x, double y, string text)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 9,
            Foreground = (Brush)FindResource("App.TextMuted")
        };
        Canvas.SetLeft(tb, x);
        Canvas.SetTop(tb, y);
        ChartCanvas.Children.Add(tb);
    }

    // ---------- Info ----------

    private void InfoButton_Click(object sender, RoutedEventArgs e)
    {
        var info = new ClusterRpmCurveInfoWindow { Owner = this };
        info.ShowDialog();
    }

    // ---------- Apply ----------

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // This repeats the checks that disable the button, so a second click while an apply is
        // running does nothing.
        if (_busy || !_dataConfirmed) return;

        // The rpm order is enforced before sending, which may show a warning dialog first. Steps
        // are sent as they are.
        EnforceRpmOrder();
        _busy = true;
        RefreshMode();
        try
        {
            await _applyAsync(_rpm, _steps);
        }
        finally
        {
            // The finally block clears the busy flag and enables the button again even when the
            // delegate throws.
            _busy = false;
            RefreshMode();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
