/*
 * Builds MainView's content at runtime by loading its associated XAML markup into this instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Media;

namespace Fenbetix.Views
{
    public partial class MainView : UserControl
    {
        private void InitializeComponent()
        {
            global::Avalonia.Markup.Xaml.XamlLoader.Load(this);
        }
    }
}
