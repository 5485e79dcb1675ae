/*
 * Builds the controls for the description and status cells of parameter rows. Every binding path
 * resolves against the row's data context, so those property names must exist on the row object.
 * The description cell is a muted text block. The status cell is a horizontal strip of small tags,
 * each shown or hidden by its own binding. CreateTag gives the strip's flag tags their shared
 * shape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Fenbetix.ViewModels;
using Fenbetix.Views;

namespace Fenbetix.Views.Tabs;

public partial class ParametersTab : UserControl
{
    private static Control BuildDescriptionCell()
    {
        var text = new TextBlock();
        text.Classes.Add("cellMuted");
        text.Bind(TextBlock.TextProperty, new Binding("Description"));
        return text;
    }

    private static Control BuildStatusCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Spacing and margin come from resources looked up through the panel, so they follow
        // resource changes rather than fixed numbers.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("GapSmall"));
        panel.Bind(Layoutable.MarginProperty, panel.GetResourceObservable("MarginHorizontalS"));

        var units = new TextBlock();
        units.Bind(TextBlock.TextProperty, new Binding("UnitText"));
        var unitTag = new Border { Child = units, Classes = { "tag", "info" } };
        // UnitText is a string, so visibility goes through a converter instead of CreateTag's
        // direct boolean binding.
        unitTag.Bind(Visual.IsVisibleProperty, new Binding("UnitText") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(unitTag);

        panel.Children.Add(CreateTag("warn", "IsModified", new TextBlock { Text = "편집됨" }));
        panel.Children.Add(CreateTag("info", "DiffersFromFile", new TextBlock { Text = "파일과 다름" }));
        panel.Children.Add(CreateTag("success", "DiffersFromOriginal", new TextBlock { Text = "이번에 바꿈" }));
        panel.Children.Add(CreateTag("warn", "WasAdjustedByFc", new TextBlock { Text = "FC가 조정함" }));

        var outOfRange = CreateTag("warn", "IsOutsideRecommended", new TextBlock { Text = "권장 범위 밖" });
        // The tooltip shows RangeWarning text alongside the flag that controls visibility.
        outOfRange.Bind(ToolTip.TipProperty, new Binding("RangeWarning"));
        panel.Children.Add(outOfRange);

        panel.Children.Add(CreateTag("error", "HasParseError", new TextBlock { Text = "숫자 아님" }));

        return panel;
    }

    private static Border CreateTag(string kind, string visibilityPath, Control content)
    {
        var tag = new Border { Child = content };
        tag.Classes.Add("tag");
        tag.Classes.Add(kind);
        // The visibility path is bound straight to IsVisible, so it should name a boolean
        // property.
        tag.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return tag;
    }
}
