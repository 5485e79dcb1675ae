using System.IO.Ports;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Fenbetix.Core.Inputs;
using Fenbetix.Core.Setup;
using Fenbetix.Inputs;
using Fenbetix.ViewModels;
using Fenbetix.ViewModels.Setup;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
    /// <summary>
    /// Loads the paired XAML; named controls stay null until this runs.
    /// </summary>
    public SetupTab() { InitializeComponent(); }
}
