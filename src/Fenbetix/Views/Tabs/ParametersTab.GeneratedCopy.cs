/*
 * Builds in code a scrollable card that shows the details of one parameter, with every shown value
 * bound to whatever data context the card inherits. Build_4 puts a bordered card around a scroll
 * viewer and a vertical stack of sections: a header, key/value detail rows, an option combo box, a
 * bit-flag list, note texts and related references. Padding, spacing, colours and font sizes come
 * from resource keys through BindResource rather than fixed numbers. AddKey and AddValue append
 * children in call order, so the order of calls sets what the user sees. The item panels and item
 * templates of the two lists come from Build_5 through Build_8.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs
{
    public partial class ParametersTab : UserControl
    {
        private partial class XamlClosure_9
        {
            /// <summary>
            /// Each call builds a fresh control tree and returns its root, the card, as an object;
            /// serviceProvider is not used here except to be captured by the list template
            /// factories.
            /// </summary>
            public static object Build_4(IServiceProvider serviceProvider)
            {
                var card = new Border();
                card.Classes.Add("card");
                BindResource(card, Decorator.PaddingProperty, "PaddingControl");

                var scrollViewer = new ScrollViewer();
                card.Child = scrollViewer;
                scrollViewer.Classes.Add("paramDetail");
                // With horizontal scrolling disabled, the content is held to the viewer's width,
                // so the wrap panels and wrapping texts below break onto new lines instead of
                // widening the card.
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

                var stackPanel = new StackPanel();
                scrollViewer.Content = stackPanel;
                BindResource(stackPanel, StackPanel.SpacingProperty, "GapSmall");

                // Header: display name, parameter name and group
                var headerPanel = new WrapPanel();
                stackPanel.Children.Add(headerPanel);
                BindResource(headerPanel, WrapPanel.ItemSpacingProperty, "GapSmall");

                var displayName = new TextBlock();
                headerPanel.Children.Add(displayName);
                displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                displayName.Classes.Add("subsection");
                BindResource(displayName, Layoutable.MarginProperty, "MarginRightXL");
                // The display name is hidden when null or empty, so it leaves no gap or margin,
                // while the parameter name beside it always shows.
                BindVisibleIfNotEmpty(displayName, "DisplayName");

                var paramName = new TextBlock();
                headerPanel.Children.Add(paramName);
                paramName.Bind(TextBlock.TextProperty, new Binding("Name"));
                paramName.Classes.Add("paramName");
                BindResource(paramName, Layoutable.MarginProperty, "MarginRightXL");

                // A key and its value are separate siblings in the wrap panel, so a narrow card
                // can wrap a value onto the line after its key.
                AddKey(headerPanel, "그룹");
                AddValue(headerPanel, "Group");

                // Values and attributes
                var detailPanel = new WrapPanel();
                stackPanel.Children.Add(detailPanel);
                BindResource(detailPanel, WrapPanel.ItemSpacingProperty, "GapSmall");

                AddKey(detailPanel, "FC 값");
                AddValue(detailPanel, "FcValue");

                AddKey(detailPanel, "기본값");
                AddValue(detailPanel, "DefaultValue");

                // Key and value both take their visibility from UnitText, so the pair appears or
                // disappears together; the other pairs stay visible even when their value is
                // empty.
                var unitKey = AddKey(detailPanel, "단위");
                BindVisibleIfNotEmpty(unitKey, "UnitText");
                var unitValue = AddValue(detailPanel, "UnitText");
                BindVisibleIfNotEmpty(unitValue, "UnitText");

                AddKey(detailPanel, "권장 범위");
                AddValue(detailPanel, "Range");

                AddKey(detailPanel, "적용");
                AddValue(detailPanel, "RebootRequired");

                AddKey(detailPanel, "시동 중 변경");
                AddValue(detailPanel, "ArmedChange");

                // Same paired hiding as the unit row, driven by UserFriendlyName.
                var arduPilotKey = AddKey(detailPanel, "ArduPilot");
                BindVisibleIfNotEmpty(arduPilotKey, "UserFriendlyName");
                var arduPilotValue = AddValue(detailPanel, "UserFriendlyName");
                BindVisibleIfNotEmpty(arduPilotValue, "UserFriendlyName");

                // Option picker
                var optionsPanel = new StackPanel();
                stackPanel.Children.Add(optionsPanel);
                optionsPanel.Orientation = Orientation.Horizontal;
                BindResource(optionsPanel, StackPanel.SpacingProperty, "GapSmall");
                // The whole picker row, label included, shows only while HasOptions is true.
                optionsPanel.Bind(Visual.IsVisibleProperty, new Binding("HasOptions"));

                AddKey(optionsPanel, "선택지");

                var comboBox = new ComboBox();
                optionsPanel.Children.Add(comboBox);
                comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
                // TwoWay makes a pick in the list write the chosen option object back to
                // SelectedOption, besides showing the current one.
                comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption")
                {
                    Mode = BindingMode.TwoWay
                });
                // Each option is shown by its DisplayText, both in the drop-down and in the closed
                // box.
                comboBox.DisplayMemberBinding = new Binding("DisplayText");
                BindResource(comboBox, Layoutable.MinHeightProperty, "HeightControl");
                // The accessible name is built from Name plus a fixed suffix; for Name "X" it
                // becomes "X" followed by a space and the suffix.
                comboBox.Bind(AutomationProperties.NameProperty, new Binding("Name")
                {
                    StringFormat = "{0} 선택지"
                });
                // The placeholder shows when no item is selected, which is the case when
                // SelectedOption matches no entry in Options.
                comboBox.PlaceholderText = "목록에 없는 값";

                // Bit flags
                var bitsControl = new ItemsControl();
                stackPanel.Children.Add(bitsControl);
                bitsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Bits"));
                bitsControl.Bind(Visual.IsVisibleProperty, new Binding("HasBits"));
                // The factory runs each time the panel is needed and hands on the captured
                // serviceProvider.
                bitsControl.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_5(serviceProvider));
                // The item and scope arguments are ignored; the built control gets its
                // ParameterBitViewModel as data context from its item container, so its bindings
                // resolve against that item.
                bitsControl.ItemTemplate = new FuncDataTemplate<ParameterBitViewModel>((item, scope) => (Control)Build_6(serviceProvider));

                // Notes and warnings
                var deprecatedNote = new TextBlock();
                stackPanel.Children.Add(deprecatedNote);
                // This text shows Description, but only while IsDeprecated is true, styled as a
                // warning.
                deprecatedNote.Bind(TextBlock.TextProperty, new Binding("Description"));
                deprecatedNote.Classes.Add("hint");
                deprecatedNote.Classes.Add("warn");
                deprecatedNote.TextWrapping = TextWrapping.Wrap;
                deprecatedNote.Bind(Visual.IsVisibleProperty, new Binding("IsDeprecated"));

                // A selectable block lets the user select and copy the User text.
                var descriptionText = new SelectableTextBlock();
                stackPanel.Children.Add(descriptionText);
                descriptionText.Bind(TextBlock.TextProperty, new Binding("User"));
                descriptionText.Classes.Add("hint");
                descriptionText.TextWrapping = TextWrapping.Wrap;
                BindVisibleIfNotEmpty(descriptionText, "User");

                var warningText = new TextBlock();
                stackPanel.Children.Add(warningText);
                warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
                BindResource(warningText, TextBlock.ForegroundProperty, "BannerInfoFg");
                warningText.TextWrapping = TextWrapping.Wrap;
                BindResource(warningText, TextBlock.FontSizeProperty, "FontSizeCaption");
                BindVisibleIfNotEmpty(warningText, "Warning");

                var changeNote = new TextBlock();
                stackPanel.Children.Add(changeNote);
                changeNote.Bind(TextBlock.TextProperty, new Binding("ChangeNote"));
                BindResource(changeNote, TextBlock.ForegroundProperty, "BannerInfoFg");
                BindResource(changeNote, TextBlock.FontSizeProperty, "FontSizeCaption");
                // Unlike the warning text above, visibility comes from the HasChangeNote flag
                // rather than from whether the text is empty.
                changeNote.Bind(Visual.IsVisibleProperty, new Binding("HasChangeNote"));

                // Related parameters
                var refsPanel = new WrapPanel();
                stackPanel.Children.Add(refsPanel);
                BindResource(refsPanel, WrapPanel.ItemSpacingProperty, "GapSmall");
                refsPanel.Bind(Visual.IsVisibleProperty, new Binding("HasRefs"));

                AddKey(refsPanel, "관련");

                var refsControl = new ItemsControl();
                refsPanel.Children.Add(refsControl);
                refsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("RefsList"));
                // Each related reference is a string item; its panel and template come from
                // Build_7 and Build_8.
                refsControl.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_7(serviceProvider));
                refsControl.ItemTemplate = new FuncDataTemplate<string>((item, scope) => (Control)Build_8(serviceProvider));

                return card;
            }

            private static void BindResource(Control target, AvaloniaProperty property, string key)
            {
                // GetResourceObservable keeps the binding live, so the property follows the
                // resource when it changes, for example on a theme switch.
                target.Bind(property, target.GetResourceObservable(key));
            }

            private static void BindVisibleIfNotEmpty(Control target, string path)
            {
                // StringConverters.IsNotNullOrEmpty yields false for null or "", so the control is
                // hidden and takes no layout space.
                target.Bind(Visual.IsVisibleProperty, new Binding(path)
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
            }

            /// <summary>
            /// The key text is a fixed label; the block is returned so callers can attach a
            /// visibility binding.
            /// </summary>
            private static TextBlock AddKey(Panel panel, string text)
            {
                var key = new TextBlock();
                panel.Children.Add(key);
                key.Classes.Add("detailKey");
                key.Text = text;
                return key;
            }

            private static TextBlock AddValue(Panel panel, string path)
            {
                var value = new TextBlock();
                panel.Children.Add(value);
                value.Classes.Add("detailValue");
                // The path resolves against the data context the value block inherits from the
                // card.
                value.Bind(TextBlock.TextProperty, new Binding(path));
                return value;
            }
        }
    }
}
