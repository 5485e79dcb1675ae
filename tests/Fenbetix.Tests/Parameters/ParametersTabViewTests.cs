/*
 * Opens the main window headless with a connected view model, switches to the Parameters tab and
 * runs the dispatcher's queued jobs so the grid creates its rows. It then checks that rows exist
 * and that the first one shows the FC's first parameter.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenbetix.ViewModels;
using Fenbetix.Views;
using Fenbetix.Views.Tabs;

namespace Fenbetix.Tests.Parameters;

public class ParametersTabViewTests
{
    [AvaloniaFact]
    public async Task TabOpensInMainWindowWithGridFilled()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        var window = new MainWindow { DataContext = vm, Width = 1400, Height = 900 };
        window.Show();
        vm.SelectTab(MainTab.Parameters);
        Dispatcher.UIThread.RunJobs();

        var grid = window.GetVisualDescendants().OfType<ParametersTab>().Single().FindControl<DataGrid>("ParameterGrid")!;
        var rows = grid.GetVisualDescendants().OfType<DataGridRow>().ToList();
        Assert.NotEmpty(rows);
        Assert.Equal(fc.Names[0], ((ParameterRowViewModel)rows[0].DataContext!).Name);
        window.Close();
    }
}
