using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Fenbetix.ViewModels.Setup;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
    public SetupTab()
    {
        // Must run first, since it assigns the named lists used below.
        InitializeComponent();
        TabVisibilityTracker.Track(this, dc => (dc as ViewModels.SetupViewModel)?.TabView);
        // 코드로 짠 행: 설정 항목 행과 비행 모드 슬롯 행
        DataTemplates.Add(new FuncDataTemplate<SetupItemViewModel>((_, _) => BuildParameterRow()));
        // Each matching item gets a freshly built row, because the factory ignores both of its
        // arguments.
        DataTemplates.Add(new FuncDataTemplate<FlightModeSlotItemViewModel>((_, _) => BuildSlotRow()));
        // Each of the five lists gets its own panel from CreateSmallGapPanel.
        foreach (var list in new[] { CompassItemsList, FrameItemsList, SlotList, BatteryItemsList, FailsafeItemsList })
            list.ItemsPanel = new FuncTemplate<Panel?>(CreateSmallGapPanel);
    }
}
