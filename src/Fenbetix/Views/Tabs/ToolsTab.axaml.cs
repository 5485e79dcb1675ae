/*
 * Keeps the data context's ToolsViewModel flagged IsActive only while this control sits in the
 * visual tree, clearing the previous model whenever attachment or data context changes, and
 * scrolls the log to its end whenever its content height changes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

public partial class ToolsTab : UserControl
{
    private ToolsViewModel? _active;
    private bool _attached;

    public ToolsTab()
    {
        InitializeComponent();
        // 탭이 보이는 동안만 검사기를 1초마다 갱신한다.
        AttachedToVisualTree += (_, _) => { _attached = true; UpdateActive(); };
        DetachedFromVisualTree += (_, _) => { _attached = false; UpdateActive(); };
        DataContextChanged += (_, _) => UpdateActive();
        // FC 메시지 줄이 늘면 맨 아래(새 줄)를 보인다.
        LogScroller.ScrollChanged += (_, e) => { if (e.ExtentDelta.Y != 0) LogScroller.ScrollToEnd(); };
    }

    private void UpdateActive()
    {
        ToolsViewModel? next = _attached ? DataContext as ToolsViewModel : null;
        // Same model as before means nothing to switch, so repeated events leave IsActive alone.
        if (ReferenceEquals(next, _active)) return;
        if (_active is not null) _active.IsActive = false;
        _active = next;
        if (next is not null) next.IsActive = true;
    }
}
