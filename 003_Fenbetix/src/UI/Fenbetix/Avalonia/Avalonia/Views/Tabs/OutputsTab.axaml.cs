using Avalonia.Controls;
using Fenbetix.ViewModels;
namespace Fenbetix.Views.Tabs;
public partial class OutputsTab : UserControl
{
    public OutputsTab()
    {
        InitializeComponent();
        TabVisibilityTracker.Track(this, dc => (dc as OutputsViewModel)?.TabView);
    }
}
