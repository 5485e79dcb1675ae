using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Fenbetix.ViewModels.Tabs;

namespace Fenbetix.Views.Tabs;

public partial class SitlTab : UserControl
{

}
