/*
 * Draws a fixed dial showing the needle's travel, with localized texts around it. The constructor
 * sets the texts, then DrawDial adds ticks and labels to two canvases and aims two needles at the
 * zero and maximum positions. Every position comes from PointAtClockDegrees, which maps a
 * clockwise angle from 12 o'clock to canvas coordinates.
 */
using System;
using System.Windows;
using Comfort.Core.Localization;

namespace Comfort.Modules.Cluster.Windows;

/// <summary>
/// Visual note about the stepper needle's mechanical range (0..~280°).
/// </summary>
public partial class ClusterRpmCurveInfoWindow : Window
{
    private const double CenterX = 120.0, CenterY = 120.0, Radius = 90.0;
    // clock hour 8, in degrees from 12 o'clock.
    private const double StartClockDeg = 240.0;
    /// <summary>
    /// Offsets in degrees from the zero mark at StartClockDeg; each entry gets one tick and one
    /// label.
    /// </summary>
    private static readonly (double Deg, string Label)[] Ticks = {
        (0, "0"), (105, "ca.105"), (130, "ca.130"), (180, "ca.180"), (260, "ca.260"),
        (280, "Max ca.280") };

    public ClusterRpmCurveInfoWindow()
    {
        // Must run first, since it creates TopText, the canvases and the needles used below.
        InitializeComponent();
        Title = L("cluster.rpmcurve.info_title", "Info about Rotational Speed characteristic");
        TopText.Text = L("cluster.rpmcurve.info_top", "The needle's stepper motor has a limited number of steps, which map onto a range of rotation in degrees.");
        BottomText.Text = L("cluster.rpmcurve.info_bottom", "The zero position of the needle is 0°. The maximum amplitude of the stepper motor is about 280°.");
        OkButton.Content = L("cluster.rpmcurve.ok_btn", "OK");
        DrawDial();
    }

    /// <summary>
    /// Turns literal backslash escapes in the translation into real line breaks; \r\n is replaced
    /// first so its \n part isn't converted alone.
    /// </summary>
    private static string L(string key, string fallback) =>
        LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);

    private static Point PointAtClockDegrees(double clockDeg, double radius)
    {
        double a = clockDeg * Math.PI / 180.0;
        // Sine for x and minus cosine for y make angles run clockwise with y pointing down; 240°
        // at radius 90 gives about (42.1, 165), lower left.
        return new Point(CenterX + radius * Math.Sin(a), CenterY - radius * Math.Cos(a));
    }

    private void DrawDial()
    {
        var gray = (System.Windows.Media.Brush)FindResource("App.TextMuted");
        foreach (var (deg, label) in Ticks)
        {
            double clockDeg = StartClockDeg + deg;
            var p1 = PointAtClockDegrees(clockDeg, 78.0);
            var p2 = PointAtClockDegrees(clockDeg, Radius);
            TicksCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y, Stroke = gray, StrokeThickness = 1.5 });
            var lp = PointAtClockDegrees(clockDeg, 104.0);
            var tb = new System.Windows.Controls.TextBlock { Text = label, FontSize = 10, Foreground = gray };
            // Roughly centers the label on its anchor: "0" shifts 2.7 left, "Max ca.280" shifts
            // 27.
            System.Windows.Controls.Canvas.SetLeft(tb, lp.X - label.Length * 2.7);
            System.Windows.Controls.Canvas.SetTop(tb, lp.Y - 6);
            LabelsCanvas.Children.Add(tb);
        }
        // Zero needle.
        var zeroTip = PointAtClockDegrees(StartClockDeg, 72.0);
        ZeroNeedle.X2 = zeroTip.X; ZeroNeedle.Y2 = zeroTip.Y;
        ZeroNeedle.Stroke = (System.Windows.Media.Brush)FindResource("App.Signal.Ok");
        // Max ~280° needle.
        var maxTip = PointAtClockDegrees(StartClockDeg + 280.0, 72.0);
        // 240 + 280 = 520°, the same as 160°, so at length 72 the tip lands near (144.6, 187.7).
        MaxNeedle.X2 = maxTip.X; MaxNeedle.Y2 = maxTip.Y;
        MaxNeedle.Stroke = (System.Windows.Media.Brush)FindResource("App.Signal.Err");
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => Close();
}
