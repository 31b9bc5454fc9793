/*
 * Shows an info window that explains the needle's rotation range and draws a small dial on two
 * canvases. Angles are clock degrees, measured clockwise from 12 o'clock. Needle position 0 sits
 * at StartClockDeg, and each tick or needle adds its needle angle to that start. The constructor
 * sets the localized texts and then calls DrawDial once.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Comfort.Core.Localization;

namespace Comfort.Modules.Cluster.Windows;

public partial class ClusterSpeedCurveInfoWindow : Window
{
    private const double CenterX = 120d;
    private const double CenterY = 120d;
    private const double Radius = 90d;
    /// <summary>
    /// 240 clock degrees is about 8 o'clock; the 280° maximum lands at 520, which the sine and
    /// cosine treat as 160°, just right of straight down.
    /// </summary>
    private const double StartClockDeg = 240d;

    /// <summary>
    /// Each entry gives a needle angle relative to zero and the text drawn beside its tick.
    /// </summary>
    private static readonly (double NeedleDeg, string Label)[] Ticks = new[]
    {
        (0d, "0"), (105d, "ca.105"), (130d, "ca.130"), (180d, "ca.180"), (260d, "ca.260"), (280d, "Max ca.280"),
    };

    public ClusterSpeedCurveInfoWindow()
    {
        InitializeComponent();
        Title = L("cluster.speedcurve.info_title", "Info about Speed characteristic");
        TopText.Text = L("cluster.speedcurve.info_top", "The needle's stepper motor has a limited number of steps, which map onto a range of rotation in degrees.");
        BottomText.Text = L("cluster.speedcurve.info_bottom", "The zero position of the needle is 0°. The maximum amplitude of the stepper motor is about 280°.");
        OkButton.Content = L("cluster.rpmcurve.ok_btn", "OK");
        DrawDial();
    }

    private static string L(string key, string fallback)
        => LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);

    /// <summary>
    /// Y is subtracted because canvas Y grows downward; for example, 90° at radius 90 gives (210,
    /// 120), which is to the right of the centre.
    /// </summary>
    private static Point PointAtClockDegrees(double clockDeg, double radius)
    {
        var rad = clockDeg * Math.PI / 180d;
        return new Point(CenterX + radius * Math.Sin(rad), CenterY - radius * Math.Cos(rad));
    }

    private void DrawDial()
    {
        var tickBrush = (Brush)FindResource("App.TextMuted");

        foreach (var (angle, label) in Ticks)
        {
            var clockDeg = StartClockDeg + angle;
            // Ticks run from radius 78 outward to the drawn circle at radius 90, which matches the
            // 180-wide ellipse centred at 120.
            var inner = PointAtClockDegrees(clockDeg, 78);
            var outer = PointAtClockDegrees(clockDeg, Radius);
            TicksCanvas.Children.Add(new Line
            {
                X1 = inner.X, Y1 = inner.Y, X2 = outer.X, Y2 = outer.Y,
                Stroke = tickBrush, StrokeThickness = 1.5,
            });

            // Labels sit at radius 104, just outside the circle. The left offset of 2.7 px per
            // character roughly centres them, so "ca.105" shifts 16.2 px left, and the top offset
            // of 6 px roughly centres the 10-pt text vertically.
            var labelPoint = PointAtClockDegrees(clockDeg, 104);
            var labelBlock = new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = 10,
                Foreground = tickBrush,
            };
            System.Windows.Controls.Canvas.SetLeft(labelBlock, labelPoint.X - label.Length * 2.7);
            System.Windows.Controls.Canvas.SetTop(labelBlock, labelPoint.Y - 6);
            LabelsCanvas.Children.Add(labelBlock);
        }

        // Only the needle end points are set here; both needles reach radius 72, inside the ticks.
        var zeroEnd = PointAtClockDegrees(StartClockDeg, 72);
        ZeroNeedle.X2 = zeroEnd.X;
        ZeroNeedle.Y2 = zeroEnd.Y;
        ZeroNeedle.Stroke = (Brush)FindResource("App.Signal.Ok");

        // 280 matches the last tick, so the red needle lines up with "Max ca.280".
        var maxEnd = PointAtClockDegrees(StartClockDeg + 280, 72);
        MaxNeedle.X2 = maxEnd.X;
        MaxNeedle.Y2 = maxEnd.Y;
        MaxNeedle.Stroke = (Brush)FindResource("App.Signal.Err");
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => Close();
}
