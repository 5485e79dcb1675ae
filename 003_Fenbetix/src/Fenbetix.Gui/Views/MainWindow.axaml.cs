using Avalonia.Controls;

namespace Fenbetix.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
