/*
 * A WPF dialog that previews a coolant gauge curve and sends a chosen range and curve type to a
 * caller-supplied callback. The constructor takes From/To from the dump when both are given,
 * otherwise it keeps 74/108, fills the texts and controls, and only then sets _initialized so the
 * change handlers ignore events raised during setup. Edits in the boxes, the spinner buttons and
 * the radio buttons update _fromC/_toC and rebuild a schematic chart on ChartCanvas. Apply first
 * corrects the range order, then awaits the callback with From, To and the Linear state, using
 * _busy to disable the button meanwhile.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Comfort.Core.Cluster;
using Comfort.Core.Localization;
using Comfort.UI;
namespace Comfort.Modules.Cluster.Windows;
public partial class ClusterCoolantCurveWindow : Window
{
    private readonly string _dumpLabel;
    /// <summary>
    /// True only when both realFromC and realToC were supplied; it enables the Apply button and
    /// picks which range note is shown.
    /// </summary>
    private readonly bool _dataConfirmed;
    /// <summary>
    /// Receives (fromC, toC, isLinear); if it throws, the finally block in RangeApplyButton_Click
    /// still clears _busy.
    /// </summary>
    private readonly Func<int, int, bool, Task> _applyAsync;
    /// <summary>
    /// Bounds of the chart's X axis in °C; values outside them are clamped only for drawing, never
    /// for what is applied.
    /// </summary>
    private const double MinTempC = 30;
    private const double MaxTempC = 130;
    /// <summary>
    /// Assigning Text and IsChecked in the constructor fires the change handlers; they return early
    /// until this is set as the constructor's last step.
    /// </summary>
    private bool _initialized;
    private bool _busy;
    /// <summary>
    /// Used when the dump supplies no range; the same 74/108 figures appear in the info text.
    /// </summary>
    private int _fromC = 74;
    private int _toC = 108;
    public ClusterCoolantCurveWindow(string dumpLabel, int? realFromC, int? realToC, bool? realIsLinear, Func<int, int, bool, Task> applyAsync)
    {
        InitializeComponent();
        _dumpLabel = dumpLabel;
        _applyAsync = applyAsync;
        // Both values are required; if only one is present, both defaults stay and the dialog
        // remains unconfirmed.
        if (realFromC.HasValue && realToC.HasValue)
        {
            _fromC = realFromC.Value;
            _toC = realToC.Value;
            _dataConfirmed = true;
        }
        ApplyTexts();
        // Null and false both select Original.
        if (realIsLinear == true) LinearRadio.IsChecked = true;
        else OriginalRadio.IsChecked = true;
        FromBox.Text = _fromC.ToString(CultureInfo.InvariantCulture);
        ToBox.Text = _toC.ToString(CultureInfo.InvariantCulture);
        RefreshMode();
        RedrawCurve();
        _initialized = true;
    }
    /// <summary>
    /// Turns escaped "\r\n" and "\n" sequences in the translated text into real line breaks; "\r\n"
    /// is replaced first, otherwise its "\n" part would be converted and leave a stray literal
    /// "\r".
    /// </summary>
    private static string L(string key, string fallback) => LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);
    private void ApplyTexts()
    {
        Title = string.Format(L("cluster.coolantcurve.title", "Coolant characteristic curve | {0}"), _dumpLabel);
        HeaderTextBlock.Text = Title;
        ChartTitleText.Text = L("cluster.coolantcurve.chart_title", "Coolant characteristic curve");
        XAxisLabel.Text = L("cluster.coolantcurve.x_axis", "Temperature in °C  →  Position of stepper motor");
        CurveGroupTitle.Text = L("cluster.coolantcurve.curve_group", "Characteristic curve");
        OriginalRadio.Content = L("cluster.coolantcurve.original", "Original");
        LinearRadio.Content = L("cluster.coolantcurve.linear", "Linear");
        InfoButton.ToolTip = L("cluster.rpmcurve.info_btn", "Info");
        UnverifiedNoteText.Text = L("cluster.coolantcurve.mode_note", "Original: the needle stays fixed at 90°C within the From-To range below. Linear: the range is ignored - the needle rises continuously across the whole scale.");
        RangeTitleText.Text = L("cluster.coolantcurve.range_title", "90°C display range");
        RangeHintText.Text = L("cluster.coolantcurve.range_hint", "Within this temperature range, the coolant needle on the cluster stays fixed and shows 90°C (Original mode only). Applying below also applies the Original/Linear switch above.");
        FromLabel.Text = L("cluster.coolantcurve.range_from", "From");
        ToLabel.Text = L("cluster.coolantcurve.range_to", "To");
        RangeApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
        RangeNoteText.Text = _dataConfirmed ? L("cluster.coolantcurve.range_confirmed_note", "Read from the dump and confirmed by diffing test dumps - both reading and writing are real.") : L("cluster.coolantcurve.range_unconfirmed_note", "Not available - connect to the cluster or open a dump file first. Showing the factory default values.");
    }
    private void RefreshMode()
    {
        // Apply is clickable only with confirmed dump data and while no apply is running.
        RangeApplyButton.IsEnabled = _dataConfirmed && !_busy;
    }
    private void CurveTypeRadio_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        RedrawCurve();
    }
    private void FromBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_initialized) return;
        // Unparsable text such as "" or "7a" keeps the previous value; the cast truncates
        // decimals, so "74.9" gives 74.
        _fromC = (int)ParseOr(FromBox.Text, _fromC);
        RedrawCurve();
    }
    private void ToBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_initialized) return;
        _toC = (int)ParseOr(ToBox.Text, _toC);
        RedrawCurve();
    }
    private static double ParseOr(string text, double fallback)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    /// <summary>
    /// Order is checked on focus loss rather than on each keystroke, so typing "1" on the way to
    /// "100" raises no warning.
    /// </summary>
    private void RangeBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        EnforceRangeOrder();
    }
    private void EnforceRangeOrder()
    {
        // Only To is moved: From 90 with To 80 becomes To 90, and writing ToBox.Text re-enters
        // ToBox_TextChanged, which parses the same 90.
        if (_toC >= _fromC) return;
        _toC = _fromC;
        ToBox.Text = _toC.ToString(CultureInfo.InvariantCulture);
        RedrawCurve();
        ThemedMessageBox.Show(this, L("cluster.coolantcurve.range_order_warning", "\"To\" must be equal to or higher than \"From\" - adjusted automatically."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    private void FromUpButton_Click(object sender, RoutedEventArgs e)
    {
        // The spinners do not clamp; writing Text fires the TextChanged handler, which re-parses
        // the same value and redraws.
        _fromC++;
        FromBox.Text = _fromC.ToString(CultureInfo.InvariantCulture);
    }
    private void FromDownButton_Click(object sender, RoutedEventArgs e)
    {
        _fromC--;
        FromBox.Text = _fromC.ToString(CultureInfo.InvariantCulture);
    }
    private void ToUpButton_Click(object sender, RoutedEventArgs e)
    {
        _toC++;
        ToBox.Text = _toC.ToString(CultureInfo.InvariantCulture);
    }
    private void ToDownButton_Click(object sender, RoutedEventArgs e)
    {
        _toC--;
        ToBox.Text = _toC.ToString(CultureInfo.InvariantCulture);
    }
    private void RedrawCurve()
    {
        // Every call rebuilds the grid, axes, curve and range markers from scratch.
        ChartCanvas.Children.Clear();
        const double plotW = 372;
        const double plotH = 154;
        // Maps 30–130 °C onto 372 px starting at x=14; for example, 80 °C gives 14 + 50/100·372 =
        // 200.
        double Xp(double tempC) => 14 + (tempC - MinTempC) / (MaxTempC - MinTempC) * plotW;
        // Takes a 0–1 fraction, with 0 at the bottom (y=176) and 1 at the top (y=22); for example,
        // 0.55 gives 22 + 154 − 84.7 = 91.3.
        double Yp(double t01) => 22 + plotH - t01 * plotH;
        // Vertical grid lines and labels at 30, 50, 70, 90, 110 and 130 °C; the +0.01 keeps 130
        // included.
        for (double t = MinTempC; t <= MaxTempC + 0.01; t += 20)
        {
            double x = Xp(t);
            ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = x, Y1 = 22, X2 = x, Y2 = 22 + plotH });
            AddAxisLabel(x - 8, 22 + plotH + 4, ((int)t).ToString(CultureInfo.InvariantCulture));
        }
        // Five horizontal lines at 0, ¼, ½, ¾ and full height.
        for (int i = 0; i <= 4; i++)
        {
            double y = 22 + plotH * i / 4.0;
            ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = 14, Y1 = y, X2 = 14 + plotW, Y2 = y });
        }
        var axisBrush = (Brush)FindResource("App.TextMuted");
        ChartCanvas.Children.Add(new Line { X1 = 14, Y1 = 22, X2 = 14, Y2 = 22 + plotH, Stroke = axisBrush, StrokeThickness = 1 });
        ChartCanvas.Children.Add(new Line { X1 = 14, Y1 = 22 + plotH, X2 = 14 + plotW, Y2 = 22 + plotH, Stroke = axisBrush, StrokeThickness = 1 });
        // Clamped only for drawing, and To is raised to at least From so the plateau never runs
        // backwards; From 20 with To 150 is drawn at 30 and 130.
        double fromC = Math.Clamp(_fromC, MinTempC, MaxTempC);
        double toC = Math.Clamp(Math.Max(_toC, fromC), MinTempC, MaxTempC);
        var points = new PointCollection();
        // Linear draws one straight rise from 5% to 95%. Original stays at 5% up to From, jumps to
        // 55%, holds that plateau to To, then rises to 95% at 130 °C; the fractions are fixed, not
        // read from the dump.
        if (LinearRadio.IsChecked == true)
        {
            points.Add(new Point(Xp(MinTempC), Yp(0.05)));
            points.Add(new Point(Xp(MaxTempC), Yp(0.95)));
        }
        else
        {
            points.Add(new Point(Xp(MinTempC), Yp(0.05)));
            points.Add(new Point(Xp(fromC), Yp(0.05)));
            points.Add(new Point(Xp(fromC), Yp(0.55)));
            points.Add(new Point(Xp(toC), Yp(0.55)));
            points.Add(new Point(Xp(MaxTempC), Yp(0.95)));
        }
        ChartCanvas.Children.Add(new Polyline { Points = points, Stroke = (Brush)FindResource("App.Signal.Diff"), StrokeThickness = 2.5 });
        var fromBrush = new SolidColorBrush(Color.FromRgb(224, 154, 42));
        var toBrush = (Brush)FindResource("App.Signal.Err");
        AddRangeLine(Xp(fromC), 22, 22 + plotH, fromBrush);
        AddRangeLine(Xp(toC), 22, 22 + plotH, toBrush);
        AddRangeLineLabel(Xp(fromC), 20, L("cluster.coolantcurve.range_from", "From"), fromBrush);
        AddRangeLineLabel(Xp(toC), 20, L("cluster.coolantcurve.range_to", "To"), toBrush);
    }
    private void AddRangeLine(double x, double y1, double y2, Brush brush)
    {
        // Dash pattern of 3 on and 2 off, in units of the stroke thickness.
        var line = new Line { X1 = x, Y1 = y1, X2 = x, Y2 = y2, Stroke = brush, StrokeThickness = 2, StrokeDashArray = { 3, 2 } };
        ChartCanvas.Children.Add(line);
    }
    private void AddRangeLineLabel(double x, double y, string text, Brush brush)
    {
        var label = new TextBlock { Text = text, FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = brush };
        // The label sits 6 px left of the marker and 12 px above y, so it appears above the
        // chart's top edge.
        Canvas.SetLeft(label, x - 6);
        Canvas.SetTop(label, y - 12);
        ChartCanvas.Children.Add(label);
    }
    private void AddAxisLabel(double x, double y, string text)
    {
        var label = new TextBlock { Text = text, FontSize = 9, Foreground = (Brush)FindResource("App.TextMuted") };
        Canvas.SetLeft(label, x);
        Canvas.SetTop(label, y);
        ChartCanvas.Children.Add(label);
    }
    private void InfoButton_Click(object sender, RoutedEventArgs e)
        => ThemedMessageBox.Show(this, L("cluster.coolantcurve.info_text", "As standard, the coolant characteristic curve has a plateau between 74 °C and 108 °C. Switching to linear makes the cluster show the real temperature value."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
    private async void RangeApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_dataConfirmed) return;
        // Ensures To ≥ From before sending; this may update ToBox and show the warning first.
        EnforceRangeOrder();
        _busy = true;
        RefreshMode();
        // The Linear state is read at click time, so Apply also sends the Original/Linear choice.
        try { await _applyAsync(_fromC, _toC, LinearRadio.IsChecked == true); }
        finally { _busy = false; RefreshMode(); }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
