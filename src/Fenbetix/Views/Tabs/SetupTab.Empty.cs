using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
}
