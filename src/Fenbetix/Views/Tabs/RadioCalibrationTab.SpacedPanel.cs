/*
 * Creates a stack panel whose spacing follows a shared theme resource rather than a fixed number.
 */
using Avalonia;
using Avalonia.Controls;

namespace Fenbetix.Views.Tabs
{
    public partial class RadioCalibrationTab : UserControl
    {
        private static StackPanel BuildSpacedPanel()
        {
            var panel = new StackPanel();
            // Binding instead of assigning re-applies the spacing whenever "GapSmall" resolves or
            // changes.
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("GapSmall"));
            return panel;
        }
    }
}
