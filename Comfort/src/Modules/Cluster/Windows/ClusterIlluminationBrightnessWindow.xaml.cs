/*
 * Lets the user set three brightness levels for the cluster lighting (needles, scales, displays)
 * with sliders, previewed as opacity on shapes in the window. All three levels must be supplied
 * for the sliders and Apply to be enabled; the apply callback receives the slider values truncated
 * to integers.
 */
using System;
using System.Windows;
using Comfort.Core.Localization;
using Microsoft.Win32;

namespace Comfort.Modules.Cluster.Windows
{
    public partial class ClusterIlluminationBrightnessWindow
    {
        private readonly string _dumpLabel;
        private readonly int? _initialNeedles;
        private readonly int? _initialScales;
        private readonly int? _initialDisplays;
        private readonly Func<int, int, int, System.Threading.Tasks.Task> _applyAsync;
        /// <summary>
        /// Readonly but assigned at the end of the constructor; it suppresses the `ValueChanged`
        /// events raised by `InitializeComponent` and by the initial slider assignments.
        /// </summary>
        private readonly bool _initialized;
        private bool _busy;

        public ClusterIlluminationBrightnessWindow(string dumpLabel, int? needles, int? scales, int? displays, Func<int, int, int, System.Threading.Tasks.Task> applyAsync)
        {
            InitializeComponent();
            _dumpLabel = dumpLabel;
            _initialNeedles = needles;
            _initialScales = scales;
            _initialDisplays = displays;
            _applyAsync = applyAsync;
            ApplyTexts();

            // A single missing level disables editing entirely.
            bool available = needles.HasValue && scales.HasValue && displays.HasValue;
            NeedlesSlider.IsEnabled = available;
            ScalesSlider.IsEnabled = available;
            DisplaysSlider.IsEnabled = available;
            ApplyButton.IsEnabled = available;
            if (available)
            {
                NeedlesSlider.Value = needles!.Value;
                ScalesSlider.Value = scales!.Value;
                DisplaysSlider.Value = displays!.Value;
            }
            else
            {
                UnavailableText.Text = L("cluster.illumbright.unavailable", "Not available - connect to the cluster or open a dump file first.");
                UnavailableText.Visibility = Visibility.Visible;
            }

            _initialized = true;
            // Draws the preview once with the loaded values; `e` is unused, so passing null is
            // harmless.
            Slider_ValueChanged(this, null);
        }

        private static string L(string key, string fallback) => LocalizationManager.Instance.T(key, fallback).Replace("\\r\\n", "\r\n").Replace("\\n", Environment.NewLine);

        private void ApplyTexts()
        {
            Title = string.Format(L("cluster.illumbright.title", "Illumination brightness | {0}"), _dumpLabel);
            HeaderTextBlock.Text = Title;
            CloseButton.Content = "✕";
            ApplyButton.Content = "✓ " + L("cluster.coding.apply_btn", "Apply");
            NeedlesLabel.Text = L("cluster.illumtest.needles", "Needles");
            ScalesLabel.Text = L("cluster.illumtest.scales", "Scales");
            DisplaysLabel.Text = L("cluster.illumtest.displays", "Displays");
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_initialized) return;

            // Crude preview mapping (0-15 → rough opacity).
            LeftNeedle.Opacity = NeedlesSlider.Value / 15.0;
            RightNeedle.Opacity = NeedlesSlider.Value / 15.0;
            LeftTicks.Opacity = 0.2 + 0.8 * (ScalesSlider.Value / 15.0);
            RightTicks.Opacity = 0.2 + 0.8 * (ScalesSlider.Value / 15.0);
            DisplayRect.Opacity = 0.15 + 0.85 * (DisplaysSlider.Value / 15.0);
        }

        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Needles being null means the window opened without values.
            if (_busy || _initialNeedles == null) return;
            _busy = true;
            ApplyButton.IsEnabled = false;
            try
            {
                // The cast truncates, so a slider value of 7.6 is sent as 7.
                await _applyAsync((int)NeedlesSlider.Value, (int)ScalesSlider.Value, (int)DisplaysSlider.Value);
            }
            finally
            {
                _busy = false;
                ApplyButton.IsEnabled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
