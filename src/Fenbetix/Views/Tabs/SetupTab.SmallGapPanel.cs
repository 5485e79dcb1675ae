/*
 * Creates a StackPanel whose spacing follows the GapSmall resource, so changes to that resource
 * update its gaps.
 */
using Avalonia.Controls;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
    private static StackPanel CreateSmallGapPanel()
    {
        var panel = new StackPanel();
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("GapSmall"));
        return panel;
    }
}
