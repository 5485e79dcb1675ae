using Avalonia.Controls;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
    public SetupTab()
    {
        InitializeComponent();
        TabVisibilityTracker.Track(this, dc => (dc as ViewModels.SetupViewModel)?.TabView);
    }
}
