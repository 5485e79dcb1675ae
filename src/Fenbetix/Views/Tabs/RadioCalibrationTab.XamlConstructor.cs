/*
 * Builds the control's contents from its associated XAML when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Fenbetix.Views.Tabs;

public partial class RadioCalibrationTab : UserControl
{
    public RadioCalibrationTab()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
