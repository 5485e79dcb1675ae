/*
 * Sets up an Avalonia control whose two lists render servo channel items with code-built rows,
 * then registers it for tab visibility tracking.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Fenbetix.ViewModels;
namespace Fenbetix.Views.Tabs;
public partial class OutputsTab : UserControl
{
    public OutputsTab()
    {
        InitializeComponent();
        // The template ignores its arguments, so each row is built the same way and only
        // ServoChannelOutputViewModel items match it.
        MotorList.ItemTemplate = new FuncDataTemplate<ServoChannelOutputViewModel>((_, _) => BuildMotorRow());
        ServoList.ItemTemplate = new FuncDataTemplate<ServoChannelOutputViewModel>((_, _) => BuildServoRow());
        // The selector gives null when the DataContext is not an OutputsViewModel.
        TabVisibilityTracker.Track(this, dc => (dc as OutputsViewModel)?.TabView);
    }
}
