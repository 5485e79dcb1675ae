using Avalonia.Controls;

namespace Fenbetix.Views.Tabs;

public partial class OverviewTab : UserControl
{
    public OverviewTab()
    {
        InitializeComponent();
        TabVisibilityTracker.Track(this,
            dc => (dc as ViewModels.OverviewViewModel)?.TabView);
    }
}
