using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Fenbetix.ViewModels;

namespace Fenbetix.Views;

/// <summary>
/// StatusStrip — 오버뷰 하단 텔레메트리 스트립의 코드비하인드.
///
/// 상태바의 텔레메트리 칩은 가변 개수(출력 수·RC 채널 수)인 ItemsControl로 그린다.
/// 그룹 우클릭 메뉴로 그룹(자세·전압/고도·RC·OUT) 표시를 세션 토글할 수 있다.
/// </summary>
public partial class StatusStrip : UserControl
{
    public StatusStrip()
    {
        InitializeComponent();
    }

    /// <summary>그룹 식별자에 대응되는 항목 패널(자세·전압/고도·RC·OUT).</summary>
    private Control GroupPanel(StatusStripGroup group) => group switch
    {
        StatusStripGroup.Attitude => AttitudeGroup,
        StatusStripGroup.Basics => BasicsGroup,
        StatusStripGroup.RcInput => RcGroup,
        _ => OutputGroup
    };

    /// <summary>우클릭 메뉴가 열릴 때 — 마지막 상태(GroupPanel.IsVisible)를 체크 표시에 반영.</summary>
    private void OnGroupMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        foreach (var item in menu.Items)
        {
            // Checks are recomputed on every opening, so they follow visibility changed elsewhere.
            // Items without a group tag are left alone.
            if (item is MenuItem mi && mi.Tag is StatusStripGroup group)
                mi.IsChecked = GroupPanel(group).IsVisible;
        }
    }

    /// <summary>그룹 토글 메뉴 항목 클릭 — OverviewViewModel에 새 상태를 전달한다.</summary>
    private void OnGroupItemClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the DataContext is an OverviewViewModel.
        if (sender is MenuItem mi
            && mi.Tag is StatusStripGroup group
            && DataContext is OverviewViewModel vm)
        {
            // The new state is the inverse of the panel's current visibility. The panel is not
            // changed here; only the view model is told.
            vm.SetStripGroupVisible(group, !GroupPanel(group).IsVisible);
        }
    }
}
