using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Fenbetix.Views.Tabs;

public partial class OverviewTab : UserControl
{
    public OverviewTab()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which sets up PreflightList; each row comes from
        // BuildPreflightRow, which ignores the item and name-scope arguments.
        PreflightList.ItemTemplate = new FuncDataTemplate<ViewModels.PreflightCheckRowViewModel>((_, _) => BuildPreflightRow());
        // The selector yields null whenever the DataContext is not an OverviewViewModel.
        TabVisibilityTracker.Track(this,
            dc => (dc as ViewModels.OverviewViewModel)?.TabView);
    }
}
