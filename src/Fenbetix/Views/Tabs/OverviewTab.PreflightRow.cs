/*
 * Builds one row of the preflight list in code: a bordered grid holding a status badge, a title
 * and a reason text, each bound to a property of the row's inherited data context. The reason
 * normally sits in the third column beside the title. Under a TabControl with class "slim", a
 * second style moves it onto a second line below the title, spanning the last two columns. The
 * badge and reason classes switch with IsOk and IsProblem.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

public partial class OverviewTab : UserControl
{
    private static Control BuildPreflightRow()
    {
        var row = new Border();
        row.Classes.Add("kvRow");
        // The whole row collapses when IsShown is false, so a hidden check takes no space.
        row.Bind(Visual.IsVisibleProperty, new Binding("IsShown"));

        var grid = new Grid();
        row.Child = grid;
        grid.Classes.Add("preflightRow");
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*");
        grid.RowDefinitions = new RowDefinitions("Auto,Auto");
        grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("GapMedium"));
        grid.VerticalAlignment = VerticalAlignment.Center;

        var reasonStyle = new Style(x => x.OfType<Grid>().Class("preflightRow").Child().OfType<TextBlock>().Class("reason"));
        reasonStyle.Add(new Setter(Grid.ColumnProperty, 2));
        grid.Styles.Add(reasonStyle);

        // This style is added after reasonStyle, so its Column setter takes over when both
        // selectors match.
        var slimReasonStyle = new Style(x => x.OfType<TabControl>().Class("slim")
            .Descendant().OfType<Grid>().Class("preflightRow")
            .Child().OfType<TextBlock>().Class("reason"));
        slimReasonStyle.Add(new Setter(Grid.RowProperty, 1));
        slimReasonStyle.Add(new Setter(Grid.ColumnProperty, 1));
        slimReasonStyle.Add(new Setter(Grid.ColumnSpanProperty, 2));
        slimReasonStyle.Add(new Setter(Layoutable.MarginProperty, new DynamicResourceExtension("MarginBelowS")));
        grid.Styles.Add(slimReasonStyle);

        var badge = new Border();
        grid.Children.Add(badge);
        badge.Classes.Add("pfBadge");
        // The badge has no column set, so it stays in column 0; "ok" and "problem" are applied
        // independently from the two flags.
        badge.BindClass("ok", new Binding("IsOk"), null);
        badge.BindClass("problem", new Binding("IsProblem"), null);

        var glyph = new TextBlock();
        badge.Child = glyph;
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        glyph.Classes.Add("preflightGlyph");

        var title = new TextBlock();
        grid.Children.Add(title);
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("key");
        title.Classes.Add("pfTitle");
        title.Bind(Layoutable.WidthProperty, title.GetResourceObservable("WidthPreflightTitle"));

        var reason = new TextBlock();
        // The reason text gets no local Grid.Column or Grid.Row, because a local value would
        // override both style setters and pin its layout.
        grid.Children.Add(reason);
        reason.Bind(TextBlock.TextProperty, new Binding("Reason"));
        reason.Classes.Add("hint");
        reason.Classes.Add("reason");
        reason.BindClass("warn", new Binding("IsProblem"), null);
        reason.VerticalAlignment = VerticalAlignment.Center;

        return row;
    }
}
