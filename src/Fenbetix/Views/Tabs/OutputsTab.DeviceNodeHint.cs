/*
 * Builds a hint-styled text block whose text follows the Hint property of its inherited data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Fenbetix.ViewModels.Components.Endpoints;

namespace Fenbetix.Views.Tabs;

public partial class OutputsTab : UserControl
{
    private static Control BuildDeviceNodeHint()
    {
        var hint = new TextBlock();
        hint.Classes.Add("hint");
        // The path is just the string "Hint", resolved against the data context at runtime.
        hint.Bind(TextBlock.TextProperty, new Binding(nameof(OutputsDeviceNodeViewModel.Hint)));
        return hint;
    }
}
