/*
 * Builds the main view's layout context menu. Each toggle item commits a copy of the current
 * layout with one flag flipped. The reset item clears the compact side width, then restores the
 * defaults through the view model or directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Fenbetix;
using Fenbetix.Controls;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels;

namespace Fenbetix.Views;

public partial class MainView : UserControl
{
    private ContextMenu BuildLayoutMenu()
    {
        var nav = new MenuItem();
        // The with expression copies _layout with only this flag inverted, so the other layout
        // flags keep their current values.
        nav.Click += (_, _) => CommitLayout(_layout with { NavOnRight = !_layout.NavOnRight });
        var side = new MenuItem();
        side.Click += (_, _) => CommitLayout(_layout with { SidePanelOnRight = !_layout.SidePanelOnRight });
        var messages = new MenuItem();
        messages.Click += (_, _) => CommitLayout(_layout with { MessagesAboveHud = !_layout.MessagesAboveHud });
        var resetItem = new MenuItem { Header = "레이아웃 기본값으로" };
        resetItem.Click += (_, _) => ResetLayout();
        var menu = new ContextMenu();
        menu.Items.Add(nav);
        menu.Items.Add(side);
        menu.Items.Add(messages);
        menu.Items.Add(new Separator());
        menu.Items.Add(resetItem);
        // 항목은 열 때마다 현재 상태로 다시 라벨링한다
        menu.Opening += (_, _) =>
        {
            nav.Header = _layout.NavOnRight ? "메뉴를 왼쪽에 붙이기" : "메뉴를 오른쪽에 붙이기";
            side.Header = _layout.SidePanelOnRight ? "HUD·메시지를 왼쪽에 붙이기" : "HUD·메시지를 오른쪽에 붙이기";
            messages.Header = _layout.MessagesAboveHud ? "FC 메시지를 HUD 아래로" : "FC 메시지를 HUD 위로";
            // The three toggles are disabled whenever IsWide is false, while the reset item stays
            // enabled at every width.
            nav.IsEnabled = side.IsEnabled = messages.IsEnabled = IsWide;
        };
        return menu;
    }

    private void ResetLayout()
    {
        // Cleared first, so it is reset whichever of the two reset paths below runs.
        _compactSideWidth = null;
        // Without a MainViewModel data context, the built-in defaults are committed directly
        // instead of going through the command.
        if (DataContext is MainViewModel vm)
            vm.ResetShellLayoutCommand.Execute(null);
        else
            CommitLayout(ShellLayoutSettings.Default);
    }
}
