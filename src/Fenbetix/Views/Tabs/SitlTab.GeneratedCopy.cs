/*
 * Builds parts of the SitlTab view described by the SitlTab.axaml resource: a populate entry point
 * for the control itself and three static builders, each returning a new, fully initialized
 * control subtree. Every builder starts from CreateContext and wraps each created control in
 * BeginInit/EndInit and PushParent/PopParent. That way resource and binding lookups made while it
 * is built see the right parent chain. Values come from dynamic resources, one static resource,
 * and compiled bindings whose property paths are read through INotifyPropertyChanged accessors.
 */
using Avalonia.Controls;
using CompiledAvaloniaXaml;
namespace Fenbetix.Views.Tabs;
public partial class SitlTab : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Fills an existing SitlTab instance. A non-null mz takes over completely, and the method
    /// returns before the default path runs.
    /// </summary>
    private static void _XamlIlPopulate(global::Fenbetix.Views.Tabs.SitlTab obj)
    {
        // With mz set, nc is never reached and no root service provider is created here.
        if (mz != null)
        {
            mz(obj);
            return;
        }
        // The root service provider is created with a null parent provider and then handed to nc
        // together with the control being populated.
        var sp = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
        nc(sp, obj);
    }
    private partial class XamlClosure_12
    {
        /// <summary>
        /// Returns a new WrapPanel whose item spacing follows the "GapLarge" resource. The panel
        /// has no children here.
        /// </summary>
        public static object? Build_1(global::System.IServiceProvider param)
        {
            // The context carries the service provider and, when one is offered, the root SitlTab.
            // Extensions use it to resolve resources from the right scope.
            var context = CreateContext(param);
            var xLocal = context.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
            var xRoot = (global::Avalonia.Controls.WrapPanel)(global::System.ComponentModel.ISupportInitialize)xLocal;
            // BeginInit opens an initialization batch that only ends at the matching EndInit,
            // after all properties are attached.
            xRoot.BeginInit();
            context.PushParent(xRoot);
            {
                var targetItem1 = xRoot;
                // The target property is set before ProvideValue so the extension knows which
                // property it resolves for. It is cleared right after so the next value is not
                // tied to this property.
                context.ProvideTargetProperty = global::Avalonia.Controls.WrapPanel.ItemSpacingProperty;
                // A DynamicResource binding keeps tracking the resource key, so the spacing
                // changes if "GapLarge" is redefined later.
                var itemSpacing = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("GapLarge").ProvideValue(context);
                context.ProvideTargetProperty = null;
                targetItem1.Bind(global::Avalonia.Controls.WrapPanel.ItemSpacingProperty, itemSpacing);
            }
            // Each PopParent must match an earlier PushParent. Otherwise the parent stack seen by
            // later lookups would be off by one.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)xRoot).EndInit();
            return xLocal;
        }
        /// <summary>
        /// Creates the build context for this resource URI. RootObject is filled only when the
        /// provider is non-null and offers an IRootObjectProvider.
        /// </summary>
        public static CompiledAvaloniaXaml.XamlIlContext.Context<global::Fenbetix.Views.Tabs.SitlTab> CreateContext(global::System.IServiceProvider provider)
        {
            var context = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Fenbetix.Views.Tabs.SitlTab>(provider, new object[] { global::CompiledAvaloniaXaml.hm.ie.Singleton }, "avares://Fenbetix/Views/Tabs/SitlTab.axaml");
            if (provider != null)
            {
                var service = provider.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                if (service != null)
                {
                    var target = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)service).RootObject;
                    // This is a direct cast, so a root object that is not a SitlTab throws
                    // InvalidCastException rather than being skipped.
                    context.RootObject = (Fenbetix.Views.Tabs.SitlTab)target;
                }
            }

            return context;
        }
        /// <summary>
        /// Returns a CheckBox whose checked state, enabled state and tooltip are all bound to the
        /// current data context. Its content is a horizontal row of two text blocks.
        /// </summary>
        public static object? Build_2(global::System.IServiceProvider param)
        {
            var context = CreateContext(param);
            // IntermediateRoot points at the outermost control while it is being built, before it
            // is returned.
            var xLocal = context.IntermediateRoot = new global::Avalonia.Controls.CheckBox();
            var xRoot = (global::Avalonia.Controls.CheckBox)(global::System.ComponentModel.ISupportInitialize)xLocal;
            xRoot.BeginInit();
            context.PushParent(xRoot);
            {
                var targetItem1 = xRoot;
                context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
                // The binding path has one property step from efi. It is read through an
                // INotifyPropertyChanged accessor, so changes raised by the source update the
                // check box.
                var isCheckedBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.efi(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(context);
                context.ProvideTargetProperty = null;
                targetItem1.Bind(global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, isCheckedBinding);
                context.ProvideTargetProperty = global::Avalonia.Input.InputElement.IsEnabledProperty;
                var isEnabledBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.efl(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(context);
                context.ProvideTargetProperty = null;
                targetItem1.Bind(global::Avalonia.Input.InputElement.IsEnabledProperty, isEnabledBinding);
                // The tooltip value is set through fdd instead of Bind. The same efn path is bound
                // again below as the text of the second text block.
                context.ProvideTargetProperty = global::Avalonia.Controls.ToolTip.TipProperty;
                var toolTipBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.efn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(context);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.fdd(targetItem1, toolTipBinding);
                {
                    // The StackPanel is assigned as Content before it is pushed and configured, so
                    // it is already in the tree when its own resources are resolved.
                    var xLocal2 = new global::Avalonia.Controls.StackPanel();
                    var xRoot2 = xLocal2;
                    xRoot2.BeginInit();
                    targetItem1.Content = xLocal2;
                    context.PushParent(xRoot2);
                    var panelItem = xRoot2;
                    {
                        var targetItem3 = panelItem;
                        targetItem3.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                        context.ProvideTargetProperty = global::Avalonia.Controls.StackPanel.SpacingProperty;
                        // The spacing between the two text blocks follows the "GapSmall" resource.
                        var spacing = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("GapSmall").ProvideValue(context);
                        context.ProvideTargetProperty = null;
                        targetItem3.Bind(global::Avalonia.Controls.StackPanel.SpacingProperty, spacing);
                        {
                            var xLocal3 = panelItem.Children;
                            var xLocal4 = new global::Avalonia.Controls.TextBlock();
                            var xRoot3 = xLocal4;
                            xRoot3.BeginInit();
                            // Each TextBlock is added to the panel's Children before its
                            // properties are resolved. Lookups from it can then walk up through
                            // the StackPanel and CheckBox.
                            xLocal3.Add(xLocal4);
                            context.PushParent(xRoot3);
                            var textItem = xRoot3;
                            {
                                var targetItem4 = textItem;
                                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                                // The first text block shows the value of the efp path.
                                var textBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.efp(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(context);
                                context.ProvideTargetProperty = null;
                                targetItem4.Bind(global::Avalonia.Controls.TextBlock.TextProperty, textBinding);
                                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontFamilyProperty;
                                // A StaticResource is resolved once, while building. Unlike the
                                // dynamic resources in this file, a later change to
                                // "MonoFontFamily" is not picked up.
                                var fontFamily = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("MonoFontFamily").ProvideValue(context);
                                context.ProvideTargetProperty = null;
                                CompiledAvaloniaXaml.XamlDynamicSetters.fda(targetItem4, fontFamily);
                                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                                // The caption size is a dynamic resource, so it follows changes to
                                // "FontSizeCaption".
                                var fontSize = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeCaption").ProvideValue(context);
                                context.ProvideTargetProperty = null;
                                targetItem4.Bind(global::Avalonia.Controls.TextBlock.FontSizeProperty, fontSize);
                                targetItem4.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                            }
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)xRoot3).EndInit();
                        }
                        {
                            var xLocal3 = panelItem.Children;
                            var xLocal4 = new global::Avalonia.Controls.TextBlock();
                            var xRoot3 = xLocal4;
                            xRoot3.BeginInit();
                            xLocal3.Add(xLocal4);
                            context.PushParent(xRoot3);
                            var textItem = xRoot3;
                            {
                                var targetItem4 = textItem;
                                context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                                // The second text block reuses the efn path, so it shows the same
                                // value as the check box tooltip.
                                var textBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.efn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(context);
                                context.ProvideTargetProperty = null;
                                targetItem4.Bind(global::Avalonia.Controls.TextBlock.TextProperty, textBinding);
                                // The "meta" style class lets styles elsewhere target this text
                                // block.
                                targetItem4.Classes.Add("meta");
                                targetItem4.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                                // The second text block's visibility is bound to the efr path, so
                                // it can be hidden while the first text block stays visible.
                                var isVisibleBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.efr(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()).ProvideValue(context);
                                context.ProvideTargetProperty = null;
                                targetItem4.Bind(global::Avalonia.Visual.IsVisibleProperty, isVisibleBinding);
                            }
                            context.PopParent();
                            ((global::System.ComponentModel.ISupportInitialize)xRoot3).EndInit();
                        }
                        // This pop closes the StackPanel scope. The next pop closes the CheckBox
                        // pushed at the start.
                        context.PopParent();
                    }
                    ((global::System.ComponentModel.ISupportInitialize)xRoot2).EndInit();
                }
                context.PopParent();
            }
            ((global::System.ComponentModel.ISupportInitialize)xRoot).EndInit();
            return xLocal;
        }
        /// <summary>
        /// Returns a new, empty WrapPanel that uses two spacings: "GapMedium" between items on a
        /// line and "GapSmall" between wrapped lines.
        /// </summary>
        public static object? Build_3(global::System.IServiceProvider param)
        {
            var context = CreateContext(param);
            var xLocal = context.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
            var xRoot = (global::Avalonia.Controls.WrapPanel)(global::System.ComponentModel.ISupportInitialize)xLocal;
            xRoot.BeginInit();
            context.PushParent(xRoot);
            {
                var targetItem1 = xRoot;
                context.ProvideTargetProperty = global::Avalonia.Controls.WrapPanel.ItemSpacingProperty;
                var itemSpacing = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("GapMedium").ProvideValue(context);
                context.ProvideTargetProperty = null;
                targetItem1.Bind(global::Avalonia.Controls.WrapPanel.ItemSpacingProperty, itemSpacing);
                // Line spacing is bound separately from item spacing. Each follows its own
                // resource key, and either can change without affecting the other.
                context.ProvideTargetProperty = global::Avalonia.Controls.WrapPanel.LineSpacingProperty;
                var lineSpacing = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("GapSmall").ProvideValue(context);
                context.ProvideTargetProperty = null;
                targetItem1.Bind(global::Avalonia.Controls.WrapPanel.LineSpacingProperty, lineSpacing);
            }
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)xRoot).EndInit();
            // The returned panel has finished EndInit and all its resource bindings are attached.
            return xLocal;
        }
    }
}
