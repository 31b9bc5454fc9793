/*
 * Builds a scrollable WPF window with one themed card per additional editor field of a cluster
 * EEPROM layout. Each card shows the field's current value from the loaded dump, plus an Apply
 * button. The reader delegate is called again for each field and after each apply, so cards show
 * whatever dump is loaded at that moment. Apply passes the field and its text value to the apply
 * delegate, then re-reads the field and reports either a staged notice or the exception message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Comfort.Core.Cluster;
using Comfort.Core.Localization;

namespace Comfort.Modules.Cluster.Windows;

/// <summary>
/// Lists the cluster's additional editor fields and stages edited values.
/// </summary>
public sealed class ClusterAdditionalSettingsWindow : Window
{
    public ClusterAdditionalSettingsWindow(
        ClusterEepromLayout layout,
        Func<ClusterDumpReader?> reader,
        Func<ClusterEditorField, string, Task> apply)
    {
        Title = string.Format(L("cluster.additional.title", "Additional settings — {0}"),
            layout.Family);
        Width = 780; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "App.WindowBg");
        SetResourceReference(ForegroundProperty, "App.Text");

        var stack = new StackPanel { Margin = new Thickness(18) };
        var scroll = new ScrollViewer { Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 6, 0) };
        Content = scroll;

        // The field list is built once, from the layout and the reader's dump at construction; the
        // reader may return null here.
        foreach (var field in ClusterEditorFields.For(layout, reader()))
        {
            var card = new StackPanel();
            var name = new TextBlock { Text = field.Name, FontWeight = FontWeights.SemiBold, FontSize = 14 };
            Themed(name, "App.Text");
            card.Children.Add(name);
            var description = new TextBlock
            {
                Text = field.Description, TextWrapping = TextWrapping.Wrap, FontSize = 11,
                Margin = new Thickness(0, 3, 0, 8),
            };
            Themed(description, "App.TextMuted");
            card.Children.Add(description);

            // current stays null when no dump is loaded or the field is not ready. The text box
            // then becomes read-only and the checkbox and Apply button are disabled, so an unready
            // field cannot be applied.
            var current = reader() is { } working && field.IsReady(working) ? field.Read(working) : null;
            var input = new TextBox { Text = current ?? "", IsReadOnly = current is null,
                FontFamily = new FontFamily("Consolas"), Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center };
            // The string "True" matches bool.ToString(), which the click handler uses to build
            // boolean values.
            var check = new CheckBox { Content = field.Name, IsChecked = current == "True",
                IsEnabled = current is not null, VerticalAlignment = VerticalAlignment.Center };
            var status = new TextBlock { Text = current is null
                ? L("cluster.additional.not_ready", "Read the controller first, or check the format of the current value.")
                : "",
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
            Themed(status, "App.TextMuted");

            var button = new Button
            {
                Content = L("cluster.additional.apply", "Apply"),
                IsEnabled = current is not null,
                Width = 110, Height = 28, Margin = new Thickness(10, 0, 0, 0),
            };
            // The button is disabled while apply is awaited, so clicks cannot overlap. The finally
            // block re-enables it after both success and failure.
            button.Click += async (_, _) =>
            {
                button.IsEnabled = false;
                try
                {
                    // A boolean field sends "True" or "False", and an indeterminate (null)
                    // checkbox counts as false.
                    var value = field.IsBoolean ? (check.IsChecked ?? false).ToString() : input.Text ?? "";
                    await apply(field, value);
                    // Re-reading shows the value as the dump now holds it. If the reader returns
                    // null, the user's entry stays as typed.
                    if (reader() is { } refreshed)
                    {
                        var shown = field.Read(refreshed);
                        if (field.IsBoolean) check.IsChecked = shown == "True";
                        else input.Text = shown;
                    }
                    status.Text = L("cluster.additional.staged",
                        "Change is staged. Save the dump or apply the changes to the cluster.");
                    Themed(status, "App.TextMuted");
                }
                catch (Exception ex)
                {
                    // An exception from apply or from the re-read replaces the staged notice with
                    // its message, in the error colour.
                    status.Text = ex.Message;
                    Themed(status, "App.Signal.Err");
                }
                finally { button.IsEnabled = true; }
            };

            var row = new DockPanel();
            // The button docks right; the input or checkbox is added last, so it fills the
            // remaining width.
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(field.IsBoolean ? check : input);
            card.Children.Add(row);
            card.Children.Add(status);
            stack.Children.Add(Card(card));
        }
    }

    /// <summary>
    /// Wraps a card's content in a rounded border with theme-keyed background and border brushes.
    /// </summary>
    private static Border Card(UIElement content)
    {
        var b = new Border
        {
            Child = content, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10),
        };
        b.SetResourceReference(Border.BackgroundProperty, "App.CardBg");
        b.SetResourceReference(Border.BorderBrushProperty, "App.Border");
        return b;
    }

    /// <summary>
    /// A resource reference, unlike a fixed brush, follows later changes to the theme resource.
    /// </summary>
    private static void Themed(TextBlock text, string key) => text.SetResourceReference(TextBlock.ForegroundProperty, key);

    /// <summary>
    /// Looks up localized text, with the given English fallback.
    /// </summary>
    private static string L(string key, string fallback) => LocalizationManager.Instance.T(key, fallback);
}
