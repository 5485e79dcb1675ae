/*
 * Builds two identical StackPanels whose spacing follows the "GapSmall" resource.
 */
using Avalonia;
using Avalonia.Controls;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
    private static StackPanel BuildItemsPanel()
    {
        var panel = new StackPanel();
        // Binding to the resource observable, not reading it once, makes the spacing update
        // whenever "GapSmall" resolves or changes.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("GapSmall"));
        return panel;
    }

    private static StackPanel BuildSecondItemsPanel()
    {
        var panel = new StackPanel();
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("GapSmall"));
        return panel;
    }
}
