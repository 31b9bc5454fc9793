/*
 * Shows or collapses named parts of a cluster editor window according to the map returned by
 * ClusterEditorSections.Evaluate. For each section name it walks up the logical tree to the
 * nearest Border and shows and enables that Border, or collapses and disables it. Item names are
 * toggled directly. A null settings value leaves the window unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using Comfort.Core.Cluster;
namespace Comfort.Modules.Cluster.Windows;
/// <summary>Hides a cluster editor's sections and items that don't apply to the given ROM.</summary>
internal static class ClusterEditorVisibility
{
    public static void Configure(Window window, ClusterDumpReader? settings, string? rom)
    {
        if (settings is not ClusterDumpReader s) return;
        ClusterEditorVisibilityMap map = ClusterEditorSections.Evaluate(s, rom);
        foreach (var (name, visible) in map.Sections)
        {
            DependencyObject? node = window.FindName(name) as DependencyObject;
            // If the name is not found or has no Border ancestor, the loop ends on null and that
            // section is skipped.
            while (node is not null && node is not Border)
                node = LogicalTreeHelper.GetParent(node);
            if (node is Border border)
            {
                border.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                border.IsEnabled = visible;
            }
        }
        foreach (var (name, visible) in map.Items)
        {
            if (window.FindName(name) is UIElement element)
            {
                element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // For items, IsEnabled is only ever cleared, never set back to true, so an item
                // that was disabled stays disabled even when it becomes visible.
                if (!visible) element.IsEnabled = false;
            }
        }
    }
}
