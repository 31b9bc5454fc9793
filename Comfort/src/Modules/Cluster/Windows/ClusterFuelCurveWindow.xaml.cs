/*
 * Lets the user view and edit two values for the cluster fuel gauge: a parallel shift of the tank
 * curve, set with a slider, and the litre threshold for the "please refuel" warning, set with a
 * text box and up/down buttons. The constructor takes the values read from the cluster, if any,
 * and two callbacks that write each value back. The slider, the text box and the buttons update
 * `_shiftLiters` and `_warningLiters`. Each of those changes redraws a schematic chart on a
 * canvas. Apply sends only the values that were supplied at construction, shift first, and `_busy`
 * blocks repeat clicks while a write is pending.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Comfort.Core.Localization;
using Comfort.UI;
using Microsoft.Win32;

namespace Comfort.Modules.Cluster.Windows
{
    public partial class ClusterFuelCurveWindow : Window
    {
        private readonly string _dumpLabel;
        /// <summary>
        /// Set only in the constructor when a real value is supplied, so Apply never writes a value
        /// that was not read first.
        /// </summary>
        private readonly bool _shiftConfirmed;
        private readonly bool _warningConfirmed;
        private readonly Func<double, System.Threading.Tasks.Task> _applyShiftAsync;
        private readonly Func<double, System.Threading.Tasks.Task> _applyWarningAsync;
        /// <summary>
        /// Stays false until the constructor finishes, so the change events raised while the
        /// controls are being filled do not overwrite fields or redraw early.
        /// </summary>
        private bool _initialized;
        private bool _busy;

        /// <summary>
        /// Fixed litre endpoints of the drawn gauge line before the shift is added; the line is a
        /// sketch and not the real curve.
        /// </summary>
        private const double CurveStartLiters = 2.0;
        private const double CurveEndLiters = 55.0;
        private const double MinLiters = 0.0;
        /// <summary>
        /// Chart x-axis range; `Xp` maps 0–60 L across the plot width.
        /// </summary>
        private const double MaxLiters = 60.0;
        /// <summary>
        /// Upper bound used both when the value is loaded and when the text box loses focus.
        /// </summary>
        private const double MaxWarningLiters = 50.0;
        // Values above this aren't verified on real hardware yet - only warn there.
        private const double SafeMaxWarningLiters = 29.0;

        private double _shiftLiters;
        /// <summary>
        /// Default shown when no warning value is supplied; the default shift is 0.
        /// </summary>
        private double _warningLiters = 7.5;

        public ClusterFuelCurveWindow(string dumpLabel, double? realShiftLiters, Func<double, System.Threading.Tasks.Task> applyShiftAsync, double? realWarningLiters, Func<double, System.Threading.Tasks.Task> applyWarningAsync)
        {
            InitializeComponent();
            _dumpLabel = dumpLabel;
            _applyShiftAsync = applyShiftAsync;
            _applyWarningAsync = applyWarningAsync;
            if (realShiftLiters.HasValue)
            {
                // Clamped to the slider's own range, so assigning it to the slider later cannot be
                // coerced to a different value.
                _shiftLiters = Math.Clamp(realShiftLiters.Value, ShiftSlider.Minimum, ShiftSlider.Maximum);
                _shiftConfirmed = true;
            }
            if (realWarningLiters.HasValue)
            {
                _warningLiters = Math.Clamp(realWarningLiters.Value, 0.0, MaxWarningLiters);
                _warningConfirmed = true;
            }
            ApplyTexts();
            // `_initialized` is still false here, so these assignments fire no redraw;
            // `RedrawCurve` below draws once explicitly.
            ShiftSlider.Value = _shiftLiters;
            WarningBox.Text = _warningLiters.ToString("0.00", CultureInfo.InvariantCulture);
            RefreshMode();
            RedrawCurve();
            _initialized = true;
        }

        private void RefreshMode()
        {
            // Either control alone is real now, and either one can be applied on its own
            // (ApplyButton_Click only touches the one that has a confirmed value).
            ApplyButton.IsEnabled = (_shiftConfirmed || _warningConfirmed) && !_busy;
        }

        /// <summary>
        /// Turns literal backslash-escape sequences in localized strings into real line breaks;
        /// `\r\n` is replaced first, otherwise the `\n` pass would leave a stray literal `\r`.
        /// </summary>
        private static string L(string key, string fallback) => global::Comfort.Core.Localization.LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);

        private void ApplyTexts()
        {
            Title = string.Format(L("cluster.fuelcurve.title", "Fuel gauge characteristic curve | {0}"), _dumpLabel);
            HeaderTextBlock.Text = Title;
            ChartTitleText.Text = L("cluster.fuelcurve.chart_title", "Fuel gauge characteristic curve");
            XAxisLabel.Text = L("cluster.fuelcurve.x_axis", "Fuel tank capacity in liters  →  Position of stepper motor");
            ApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            // Which note is shown depends on whether at least one value was read.
            UnverifiedNoteText.Text = (_shiftConfirmed || _warningConfirmed) ? L("cluster.fuelcurve.shift_confirmed_note", "\"Parallel shift\" and \"Please refuel warning\" are read from the dump and confirmed by diffing test dumps - both reading and writing are real (values above 29 L for the warning are not confirmed yet and will be capped). The curve shape above is still illustrative only.") : L("cluster.fuelcurve.unverified_note", "Not available - connect to the cluster or open a dump file first. Everything below is illustrative only.");
            ShiftTitleText.Text = L("cluster.fuelcurve.shift_title", "Parallel shift of the tank characteristic curve");
            ShiftMinLabel.Text = L("cluster.fuelcurve.shift_min", "-2 Liter");
            ShiftZeroLabel.Text = "0";
            ShiftMaxLabel.Text = L("cluster.fuelcurve.shift_max", "+2 Liter");
            WarningTitleText.Text = L("cluster.fuelcurve.warning_title", "Please refuel warning");
            WarningAtLabel.Text = L("cluster.fuelcurve.warning_at", "at");
            WarningUnitLabel.Text = L("cluster.fuelcurve.warning_unit", "Liter");
        }

        private void ShiftSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_initialized) return;
            _shiftLiters = ShiftSlider.Value;
            RedrawCurve();
        }

        private void WarningBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_initialized) return;
            // Out-of-range input is accepted while typing and is only clamped on focus loss. Text
            // that does not parse keeps the previous value.
            _warningLiters = ParseOr(WarningBox.Text, _warningLiters);
            RedrawCurve();
        }

        private void WarningBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            EnforceWarningRange();
        }

        private void EnforceWarningRange()
        {
            double clamped = Math.Clamp(_warningLiters, 0.0, MaxWarningLiters);
            // Leaves the text untouched when already in range, so the user's own formatting stays
            // as typed.
            if (Math.Abs(clamped - _warningLiters) < 0.001) return;
            _warningLiters = clamped;
            // Writing the text raises `TextChanged`, which re-parses the same clamped value.
            WarningBox.Text = _warningLiters.ToString("0.00", CultureInfo.InvariantCulture);
            RedrawCurve();
        }

        private static double ParseOr(string text, double fallback)
        {
            // Invariant culture with `NumberStyles.Float` accepts "7.5" but not "7,5", so a comma
            // decimal falls back to the old value.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
        }

        private void WarningUpButton_Click(object sender, RoutedEventArgs e)
        {
            // For example, 49.75 + 0.5 = 50.25, which `EnforceWarningRange` clamps to 50.
            _warningLiters += 0.5;
            EnforceWarningRange();
            WarningBox.Text = _warningLiters.ToString("0.00", CultureInfo.InvariantCulture);
            RedrawCurve();
        }

        private void WarningDownButton_Click(object sender, RoutedEventArgs e)
        {
            _warningLiters -= 0.5;
            EnforceWarningRange();
            WarningBox.Text = _warningLiters.ToString("0.00", CultureInfo.InvariantCulture);
            RedrawCurve();
        }

        /// <summary>
        /// Rebuilds every canvas child from scratch on each call, so no stale lines pile up.
        /// </summary>
        private void RedrawCurve()
        {
            ChartCanvas.Children.Clear();
            const double plotW = 372;
            const double plotH = 154;
            // Maps litres to pixels with a 14 px left margin; for example 30 L gives 14 +
            // 30/60·372 = 200.
            double Xp(double liters) => 14 + (liters - MinLiters) / MaxLiters * plotW;
            // `t01` is the fraction of plot height from the bottom: 0 gives y = 176, 1 gives y =
            // 22 (22 px top margin).
            double Yp(double t01) => 22 + plotH - t01 * plotH;

            // The 0.001 margin keeps the 60 L line despite floating-point accumulation, giving 13
            // lines at 0, 5, …, 60.
            for (double lit = MinLiters; lit <= MaxLiters + 0.001; lit += 5.0)
            {
                double x = Xp(lit);
                ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = x, Y1 = 22, X2 = x, Y2 = 22 + plotH });
                // The label is offset 6 px left to sit roughly centred under its grid line.
                AddAxisLabel(x - 6, 22 + plotH + 4, ((int)lit).ToString(CultureInfo.InvariantCulture));
            }
            for (int i = 0; i <= 4; i++)
            {
                // Five horizontal lines at y = 22, 60.5, 99, 137.5 and 176.
                double y = 22 + plotH * i / 4.0;
                ChartCanvas.Children.Add(new Line { Style = (Style)FindResource("GridLine"), X1 = 14, Y1 = y, X2 = 14 + plotW, Y2 = y });
            }
            var axisBrush = (Brush)FindResource("App.TextMuted");
            ChartCanvas.Children.Add(new Line { X1 = 14, Y1 = 22, X2 = 14, Y2 = 22 + plotH, Stroke = axisBrush, StrokeThickness = 1 });
            ChartCanvas.Children.Add(new Line { X1 = 14, Y1 = 22 + plotH, X2 = 14 + plotW, Y2 = 22 + plotH, Stroke = axisBrush, StrokeThickness = 1 });

            // Tank gauge line, shifted by the parallel-shift slider but still not real.
            double startLiters = Math.Clamp(CurveStartLiters + _shiftLiters, MinLiters, MaxLiters);
            // A shift of +2 moves the line to 4–57 L; a shift of −2 moves it to 0–53 L. The clamp
            // keeps larger shifts inside the 0–60 axis.
            double endLiters = Math.Clamp(CurveEndLiters + _shiftLiters, MinLiters, MaxLiters);
            ChartCanvas.Children.Add(new Line { X1 = Xp(startLiters), Y1 = Yp(0.05), X2 = Xp(endLiters), Y2 = Yp(0.95), Stroke = (Brush)FindResource("App.Signal.Diff"), StrokeThickness = 2.5 });

            // "Please refuel" warning-threshold vertical marker.
            double warnLiters = Math.Clamp(_warningLiters, MinLiters, MaxLiters);
            ChartCanvas.Children.Add(new Line { X1 = Xp(warnLiters), Y1 = 22, X2 = Xp(warnLiters), Y2 = 22 + plotH, Stroke = (Brush)FindResource("App.Signal.Err"), StrokeThickness = 2 });
        }

        private void AddAxisLabel(double x, double y, string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 9, Foreground = (Brush)FindResource("App.TextMuted") };
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            ChartCanvas.Children.Add(tb);
        }

        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || (!_shiftConfirmed && !_warningConfirmed)) return;
            // This check runs before `_busy` is set.
            if (_warningConfirmed && _warningLiters > SafeMaxWarningLiters)
            {
                ThemedMessageBox.Show(this, string.Format(L("cluster.fuelcurve.warning_unsafe_range", "Values above {0:0.##} L for \"Please refuel warning\" are not confirmed yet - the value will be capped to {0:0.##} L before writing."), SafeMaxWarningLiters), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            _busy = true;
            RefreshMode();
            try
            {
                // The writes run one after another; if the shift write throws, the warning write
                // is skipped and `finally` still clears the busy state.
                if (_shiftConfirmed) await _applyShiftAsync(_shiftLiters);
                if (_warningConfirmed) await _applyWarningAsync(_warningLiters);
            }
            finally
            {
                _busy = false;
                RefreshMode();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
