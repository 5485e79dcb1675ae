/*
 * Code-behind for the channel calibration tab: each event handler forwards one call to the Radio
 * member of a MissionViewModel data context, and the control itself keeps no state.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

/// <summary>채널 보정 탭 — 자체 .axaml.</summary>
public partial class RadioCalibrationTab : UserControl
{
    public RadioCalibrationTab() => InitializeComponent();

    private void OnActivate(object? sender, RoutedEventArgs e)
    {
        // When the DataContext is null or of another type, the pattern match fails and the handler
        // does nothing.
        if (DataContext is MissionViewModel m) m.Radio.ActivateCalibration();
    }

    private void OnDeactivate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MissionViewModel m) m.Radio.DeactivateCalibration();
    }

    private void OnIdentifyEsc(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MissionViewModel m) m.Radio.IdentifyEsc();
    }

    private void OnCalibrateEsc(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MissionViewModel m) m.Radio.EnterEscCalibrationMode();
    }
}
