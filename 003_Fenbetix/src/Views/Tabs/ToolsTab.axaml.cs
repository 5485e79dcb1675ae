using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Fenbetix.Views.Tabs;

public partial class ToolsTab : UserControl
{
    public ToolsTab() => InitializeComponent();
}
