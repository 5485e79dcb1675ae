/*
 * Builds the tab's layout, then hands the visibility tracker a selector for the view model's
 * TabView.
 */
using Avalonia.Controls;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

public partial class RadioCalibrationTab : UserControl
{
    public RadioCalibrationTab()
    {
        BuildLayout();
        // The selector yields null when the data context is not a RadioCalibrationViewModel.
        TabVisibilityTracker.Track(this, dc => (dc as RadioCalibrationViewModel)?.TabView);
    }
}
