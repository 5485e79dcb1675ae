/*
 * Creates the tuning tab, building its declared interface layout on construction.
 */
using Avalonia.Controls;

namespace Fenbetix.Views.Tabs;

public partial class TuningTab : UserControl
{

    public TuningTab()
    {
        InitializeComponent();
    }
}
