/*
 * Builds in code the visual tree for a tab control template and the horizontal panel that lays out
 * its tab headers. BuildTabControl wraps everything in a Border that mirrors the templated
 * control's brush, thickness, radius, background and alignment. Inside, a DockPanel stacks a
 * header strip (a ScrollViewer holding the ItemsPresenter) above a clipping panel with two content
 * presenters. Each named part is registered in the supplied name scope so the templated control
 * can find it by its PART_ name. CreateContentHost gives both content presenters the same
 * bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace Fenbetix.Views
{
    public partial class MainView : UserControl
    {
        private static class TabTemplates
        {
            public static Control BuildTabControl(INameScope scope)
            {
                var border = new Border();
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty));
                border.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));

                var dockPanel = new DockPanel();
                border.Child = dockPanel;

                var tabStripScroll = new ScrollViewer();
                dockPanel.Children.Add(tabStripScroll);
                tabStripScroll.Name = "PART_TabStripScroll";
                scope.Register("PART_TabStripScroll", tabStripScroll);
                // The header strip is docked to the top, and it must be added before contentPanel
                // so that the DockPanel's last child fills the remaining space.
                tabStripScroll.SetValue(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
                // With both scroll bars disabled, the items are measured to the viewer's own width
                // and height, so the header strip cannot be scrolled.
                tabStripScroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);
                tabStripScroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);

                var itemsPresenter = new ItemsPresenter();
                tabStripScroll.Content = itemsPresenter;
                itemsPresenter.Name = "PART_ItemsPresenter";
                scope.Register("PART_ItemsPresenter", itemsPresenter);
                itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));

                var contentPanel = new Panel();
                dockPanel.Children.Add(contentPanel);
                // Clipping keeps content from drawing outside the area below the headers,
                // including content from either host.
                contentPanel.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

                // The secondary host is added first and starts hidden. In a Panel, later children
                // draw on top, so the primary host created next lies above it.
                var secondaryHost = CreateContentHost(contentPanel, "PART_SelectedContentHost2", scope);
                secondaryHost.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

                CreateContentHost(contentPanel, "PART_SelectedContentHost", scope);

                return border;
            }

            public static Control BuildTabStripPanel()
            {
                var stackPanel = new StackPanel();
                stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return stackPanel;
            }

            /// <summary>
            /// Both hosts take the tab control's Padding as their margin and its content
            /// alignments, so switching hosts does not change the layout.
            /// </summary>
            private static ContentPresenter CreateContentHost(Panel parent, string name, INameScope scope)
            {
                var presenter = new ContentPresenter();
                parent.Children.Add(presenter);
                presenter.Name = name;
                scope.Register(name, presenter);
                presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(TabControl.HorizontalContentAlignmentProperty));
                presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(TabControl.VerticalContentAlignmentProperty));
                return presenter;
            }
        }
    }
}
