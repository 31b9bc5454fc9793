/*
 * A WPF dialog for viewing and editing an eight-point curve that maps speed in km/h to needle
 * position in stepper-motor steps. The constructor keeps the supplied arrays when both have eight
 * entries, otherwise a built-in example, and snapshots that choice as the EEPROM baseline. In
 * "from EEPROM" mode the boxes are read-only. In individual mode each edit is parsed into
 * _speed/_steps, clamped, converted to mph and degrees, and redrawn on the canvas. Losing focus
 * and Apply both enforce the 1 km/h gap. Apply awaits the callback with the current arrays, and
 * _busy blocks re-entry meanwhile.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Comfort.Core.Localization;
using Comfort.UI;

namespace Comfort.Modules.Cluster.Windows;

/// <summary>
/// Speedometer characteristic curve - 8 points (speed to needle position).
/// </summary>
public partial class ClusterSpeedCurveWindow : Window
{
    private readonly string _dumpLabel;
    /// <summary>
    /// True only when the constructor received two eight-element arrays; it gates the Apply button
    /// and chooses the note text.
    /// </summary>
    private readonly bool _dataConfirmed;
    /// <summary>
    /// Awaited by Apply with the current _speed and _steps arrays.
    /// </summary>
    private readonly Func<double[], int[], Task> _applyAsync;

    // Values loaded from EEPROM when opening the dialog
    private double[] _speedFromEeprom;
    /// <summary>
    /// Baseline restored when switching back to "from EEPROM", and the source the example buttons
    /// scale from.
    /// </summary>
    private int[] _stepsFromEeprom;

    private const double KmhToMph = 0.621371;
    /// <summary>
    /// 1440 steps per 90 degrees, so 0.0625 degrees per step; for example 4166 steps gives 260.375,
    /// shown as 260.4°.
    /// </summary>
    private const double DegreesPerStep = 90.0 / 1440.0;
    /// <summary>
    /// Upper clamp for every steps value in EnforceSpeedRange.
    /// </summary>
    private const int MaxSteps = 4500;
    /// <summary>
    /// Minimum distance each point must keep below the next one, applied by EnforceSpeedOrder.
    /// </summary>
    private const double MinSpeedGap = 1.0;

    /// <summary>
    /// Maximum speed per point in km/h.
    /// </summary>
    private static readonly double[] MaxSpeedPerPoint = Enumerable.Range(0, 8).Select(i => 4095.9375).ToArray();

    private bool _valuesVisible = false;
    /// <summary>
    /// While false, the TextChanged and radio handlers return at once, so programmatic updates are
    /// not parsed back into the arrays.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// True while the apply callback is being awaited; keeps Apply disabled and rejects further
    /// clicks.
    /// </summary>
    private bool _busy = false;

    /// <summary>
    /// Each access builds a new array, so methods copy it to a local before looping; index i is
    /// curve point i.
    /// </summary>
    private TextBox[] SpeedBoxes => new[] { Speed0Box, Speed1Box, Speed2Box, Speed3Box, Speed4Box, Speed5Box, Speed6Box, Speed7Box };
    private TextBox[] StepBoxes => new[] { Step0Box, Step1Box, Step2Box, Step3Box, Step4Box, Step5Box, Step6Box, Step7Box };
    private TextBlock[] MphTexts => new[] { Mph0Text, Mph1Text, Mph2Text, Mph3Text, Mph4Text, Mph5Text, Mph6Text, Mph7Text };
    private TextBlock[] DegreesTexts => new[] { Degrees0Text, Degrees1Text, Degrees2Text, Degrees3Text, Degrees4Text, Degrees5Text, Degrees6Text, Degrees7Text };

    // Current edited values (loaded from EEPROM when opening the dialog)
    private double[] _speed = { 1.5, 3.4, 27.7, 47.1, 95.6, 144.2, 251.0, 260.7 };
    /// <summary>
    /// Illustrative curve that stays in use when no real data is passed in.
    /// </summary>
    private int[] _steps = { 0, 77, 463, 771, 1543, 2315, 4011, 4166 };

    public ClusterSpeedCurveWindow(string dumpLabel, double[]? realSpeed, int[]? realSteps, Func<double[], int[], Task> applyAsync)
    {
        InitializeComponent();
        _dumpLabel = dumpLabel;
        _applyAsync = applyAsync;
        // Both arrays must be non-null and exactly eight long, otherwise the example stays and
        // _dataConfirmed stays false.
        if (realSpeed != null && realSpeed.Length == 8 && realSteps != null && realSteps.Length == 8)
        {
            // Cloned so that edits in the dialog do not change the caller's arrays.
            _speed = (double[])realSpeed.Clone();
            _steps = (int[])realSteps.Clone();
            _dataConfirmed = true;
        }
        // Taken after the choice above, so the baseline is either the supplied data or the
        // example.
        _speedFromEeprom = (double[])_speed.Clone();
        _stepsFromEeprom = (int[])_steps.Clone();

        ApplyTexts();
        // Runs while _initialized is still false, so SourceRadio_Changed ignores the event this
        // raises.
        FromEepromRadio.IsChecked = true;
        LoadValuesIntoBoxes();
        RefreshMode();
        RedrawCurve();
        _initialized = true;
    }

    /// <summary>
    /// Looks up a translation with a fallback and turns literal backslash escapes into real line
    /// breaks; the "\r\n" form is replaced first so its "\n" half is not converted on its own.
    /// </summary>
    private static string L(string key, string fallback)
    {
        return LocalizationManager.Instance.T(key, fallback)
            .Replace("\\r\\n", "\r\n")
            .Replace("\\n", Environment.NewLine);
    }

    private void ApplyTexts()
    {
        Title = string.Format(L("cluster.speedcurve.title", "Speed characteristic curve | {0}"), _dumpLabel);
        HeaderTextBlock.Text = Title;
        ChartTitleText.Text = L("cluster.speedcurve.chart_title", "Speed characteristic curve");
        XAxisLabel.Text = L("cluster.speedcurve.x_axis", "Speed in km/h  →  Position of stepper motor");
        FromEepromRadio.Content = L("cluster.rpmcurve.from_eeprom", "from EEPROM");
        IndividualRadio.Content = L("cluster.rpmcurve.individual", "individual");
        ApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
        InfoButton.ToolTip = L("cluster.rpmcurve.info_btn", "Info");

        UnverifiedNoteText.Text = _dataConfirmed
            ? L("cluster.speedcurve.confirmed_note", "This curve is read from the dump and confirmed by diffing test dumps - both reading and writing are real, including the checksum byte.")
            : L("cluster.speedcurve.unverified_note_nodata", "Not available - connect to the cluster or open a dump file first. Showing an illustrative example.");

        ValuesTitleText.Text = L("cluster.speedcurve.values_title", "Characteristic curve values");

        SpeedKmhRowLabel.Text = L("cluster.speedcurve.speed_kmh_row", "Speed in km/h");
        SpeedMphRowLabel.Text = L("cluster.speedcurve.speed_mph_row", "Speed in mi/h");
        StepsRowLabel.Text = L("cluster.rpmcurve.steps_row", "Needle position in steps");
        DegreesRowLabel.Text = L("cluster.rpmcurve.degrees_row", "Needle position in degrees");

        ExamplesLabel.Text = L("cluster.rpmcurve.examples", "Examples");
        Example220Button.Content = L("cluster.speedcurve.example_220", "220 km/h (linear)");
        Example260LinearButton.Content = L("cluster.speedcurve.example_260_linear", "260 km/h (linear)");
        Example260ScaledButton.Content = L("cluster.speedcurve.example_260_scaled", "260 km/h (scaled)");
        Example300Button.Content = L("cluster.speedcurve.example_300", "300 km/h (scaled)");
        Example320Button.Content = L("cluster.speedcurve.example_320", "320 km/h (custom)");
    }

    private void LoadValuesIntoBoxes()
    {
        // Clears the flag while the Text properties are set, then restores the previous value, so
        // this works both during construction (false) and afterwards (true).
        var prev = _initialized;
        _initialized = false;
        var speedBoxes = SpeedBoxes;
        var stepBoxes = StepBoxes;
        for (int i = 0; i < 8; i++)
        {
            // Invariant formatting with up to four decimals, matching the invariant parsing in
            // ParseOr.
            speedBoxes[i].Text = _speed[i].ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            stepBoxes[i].Text = _steps[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        _initialized = prev;
        RefreshComputed();
    }

    private void RefreshComputed()
    {
        var mph = MphTexts;
        var deg = DegreesTexts;
        for (int i = 0; i < 8; i++)
        {
            // For example, 260.7 km/h times 0.621371 gives 161.99, shown as "162.0".
            mph[i].Text = (_speed[i] * KmhToMph).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            // The first point's degree cell is left blank; other points are rounded to one
            // decimal.
            deg[i].Text = i == 0 ? "" :
                Math.Round(_steps[i] * DegreesPerStep, 1).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "°";
        }
    }

    private void SourceRadio_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        // Switching back to EEPROM discards any individual edits.
        if (FromEepromRadio.IsChecked == true)
        {
            // Cloned again so that later individual edits do not alter the baseline.
            _speed = (double[])_speedFromEeprom.Clone();
            _steps = (int[])_stepsFromEeprom.Clone();
            LoadValuesIntoBoxes();
            RedrawCurve();
        }
        // Runs for both radio buttons so read-only state and Apply availability follow the new
        // mode.
        RefreshMode();
    }

    private void RefreshMode()
    {
        bool individual = IndividualRadio.IsChecked == true;
        foreach (var box in SpeedBoxes) box.IsReadOnly = !individual;
        foreach (var box in StepBoxes) box.IsReadOnly = !individual;
        // Apply needs individual mode, confirmed data and no write in progress.
        ApplyButton.IsEnabled = individual && _dataConfirmed && !_busy;
        ToggleValuesButton.Content = _valuesVisible
            ? L("cluster.rpmcurve.hide_values", "Hide values")
            : individual
                ? L("cluster.rpmcurve.change_values", "Change characteristic curve values")
                : L("cluster.rpmcurve.show_values", "Show characteristic curve values");
    }

    private void ToggleValuesButton_Click(object sender, RoutedEventArgs e)
    {
        _valuesVisible = !_valuesVisible;
        ValuesCard.Visibility = _valuesVisible ? Visibility.Visible : Visibility.Collapsed;
        RefreshMode();
    }

    private void ValueBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Edits are read back only in individual mode.
        if (!_initialized || IndividualRadio.IsChecked != true) return;
        var speedBoxes = SpeedBoxes;
        var stepBoxes = StepBoxes;
        for (int i = 0; i < 8; i++)
        {
            // Only the sender's box is re-read; text that fails to parse keeps the previous value.
            // Steps are parsed as double and truncated, so "77.9" becomes 77.
            if (sender == speedBoxes[i]) _speed[i] = ParseOr(speedBoxes[i].Text, _speed[i]);
            if (sender == stepBoxes[i]) _steps[i] = (int)ParseOr(stepBoxes[i].Text, _steps[i]);
        }
        // The clamped value is not written back to the box, so the box can still show out-of-range
        // text.
        EnforceSpeedRange();
        RefreshComputed();
        RedrawCurve();
    }

    /// <summary>
    /// Float style with invariant culture, so a comma decimal separator fails to parse and yields
    /// the fallback.
    /// </summary>
    private static double ParseOr(string text, double fallback)
        => double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Clamps each speed to its maximum (see MaxSpeedPerPoint) and each steps value to MaxSteps.
    /// </summary>
    private void EnforceSpeedRange()
    {
        for (int i = 0; i < 8; i++)
        {
            _speed[i] = Math.Clamp(_speed[i], 0, MaxSpeedPerPoint[i]);
            _steps[i] = Math.Clamp(_steps[i], 0, MaxSteps);
        }
    }

    /// <summary>
    /// Enforces the +1.0 km/h gap when a speed box loses focus - an earlier point too close to the next one gets
    /// pulled down (right-to-left pass).
    /// </summary>
    private void SpeedBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_initialized || IndividualRadio.IsChecked != true) return;
        EnforceSpeedOrder();
    }

    private void EnforceSpeedOrder()
    {
        bool adjusted = false;
        // Right-to-left pass: each point caps its predecessor at its own speed minus 1, and
        // lowered values cascade leftward. For example, speeds 10, 10, 10 become 8, 9, 10.
        for (int i = _speed.Length - 1; i >= 1; i--)
        {
            double minPrev = _speed[i] - MinSpeedGap;
            if (_speed[i - 1] > minPrev) { _speed[i - 1] = minPrev; adjusted = true; }
        }
        // A cascade can push the first point below zero; it is reset to 0 here.
        if (_speed[0] < 0) { _speed[0] = 0; adjusted = true; }
        EnforceSpeedRange();
        // Boxes, chart and warning are refreshed only when a value was actually moved.
        if (!adjusted) return;

        LoadValuesIntoBoxes();
        RedrawCurve();
        ThemedMessageBox.Show(this,
            L("cluster.speedcurve.gap_warning", "Each point must be at least 1.0 km/h below the next one - the earlier point(s) were adjusted automatically."),
            Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ExampleButton_Click(object sender, RoutedEventArgs e)
    {
        // Each example scales the EEPROM curve uniformly so that point 8 lands on the chosen top speed.
        double topSpeed = sender == Example220Button ? 220.0
            : (sender == Example260LinearButton || sender == Example260ScaledButton) ? 260.0
            : sender == Example300Button ? 300.0 : 320.0;
        // The scale factor uses the baseline top speed, floored at 1 to avoid division by zero.
        // With the example curve, 220 / 260.7 ≈ 0.844, so 4166 steps becomes 3515.
        double factor = topSpeed / Math.Max(_speedFromEeprom[7], 1.0);

        _speed = new double[8];
        _steps = new int[8];
        for (int i = 0; i < 8; i++)
        {
            // The last point gets topSpeed exactly instead of a product; the int cast truncates
            // scaled steps.
            _speed[i] = i == 7 ? topSpeed : _speedFromEeprom[i] * factor;
            _steps[i] = (int)(_stepsFromEeprom[i] * factor);
        }
        // Example curves are clamped but not passed through the gap check.
        EnforceSpeedRange();
        LoadValuesIntoBoxes();
        RedrawCurve();
    }

    private void RedrawCurve()
    {
        // Every call clears the canvas and rebuilds all shapes from scratch.
        ChartCanvas.Children.Clear();

        // Plot area is 536 by 186 pixels, offset 34 from the left and 10 from the top.
        double plotW = 536, plotH = 186;
        // Both axes scale to the last point, floored at 1 to avoid division by zero.
        double maxSpeed = Math.Max(_speed[7], 1.0);
        int maxSteps = Math.Max(_steps[7], 1);

        double Xp(double speed) => 34 + speed / maxSpeed * plotW;
        // Inverted because canvas Y grows downward: steps equal to maxSteps map to y = 10, the top
        // edge.
        double Yp(double steps) => 10 + plotH - steps / maxSteps * plotH;

        // Draws five vertical and five horizontal grid lines at quarter intervals.
        for (int i = 0; i <= 4; i++)
        {
            double x = 34 + plotW * i / 4.0;
            ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = x, Y1 = 10, X2 = x, Y2 = 10 + plotH });
            double y = 10 + plotH * i / 4.0;
            ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = 34, Y1 = y, X2 = 34 + plotW, Y2 = y });
        }

        var axisBrush = (Brush)FindResource("App.TextMuted");
        ChartCanvas.Children.Add(new Line { X1 = 34, Y1 = 10, X2 = 34, Y2 = 10 + plotH, Stroke = axisBrush, StrokeThickness = 1 });
        ChartCanvas.Children.Add(new Line { X1 = 34, Y1 = 10 + plotH, X2 = 34 + plotW, Y2 = 10 + plotH, Stroke = axisBrush, StrokeThickness = 1 });

        var points = new PointCollection();
        for (int i = 0; i < 8; i++) points.Add(new Point(Xp(_speed[i]), Yp(_steps[i])));

        ChartCanvas.Children.Add(new Polyline
        {
            Points = points,
            Stroke = (Brush)FindResource("App.Signal.Diff"),
            StrokeThickness = 2.5
        });

        foreach (var p in points)
        {
            var dot = new Ellipse { Width = 6, Height = 6, Fill = (Brush)FindResource("App.Signal.Diff") };
            Canvas.SetLeft(dot, p.X - 3);
            Canvas.SetTop(dot, p.Y - 3);
            ChartCanvas.Children.Add(dot);
        }

        // Labels show the origin, the top speed truncated to an integer, and the top steps value.
        AddAxisLabel(0, 10 + plotH + 4, "0");
        AddAxisLabel(34 + plotW - 14, 10 + plotH + 4, ((int)maxSpeed).ToString(System.Globalization.CultureInfo.InvariantCulture));
        AddAxisLabel(2, 8, maxSteps.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private void AddAxisLabel(double x, double y, string text)
    {
        var tb = new TextBlock { Text = text, FontSize = 9, Foreground = (Brush)FindResource("App.TextMuted") };
        Canvas.SetLeft(tb, x);
        Canvas.SetTop(tb, y);
        ChartCanvas.Children.Add(tb);
    }

    private void InfoButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ClusterSpeedCurveInfoWindow { Owner = this };
        // Modal; the curve window waits until the info window closes.
        dialog.ShowDialog();
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks during a write or when the data is only the example.
        if (_busy || !_dataConfirmed) return;
        // Defensive: enforce the gap rule before writing.
        EnforceSpeedOrder();
        // Set before awaiting so RefreshMode disables Apply; the finally block clears it even when
        // the callback throws.
        _busy = true;
        RefreshMode();
        try { await _applyAsync(_speed, _steps); }
        finally { _busy = false; RefreshMode(); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
