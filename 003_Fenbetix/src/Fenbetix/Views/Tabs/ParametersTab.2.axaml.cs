using Avalonia.Controls;

namespace Fenbetix.Views.Tabs;

public partial class ParametersTab : UserControl
{
}
