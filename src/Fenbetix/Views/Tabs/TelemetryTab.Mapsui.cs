using Avalonia.Controls;
using Avalonia.Input;
using Mapsui.Layers;
using Mapsui.Widgets;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

/// <summary>
/// 텔레메트리 탭.
///  - 왼쪽: 활성 채널 범례 칩과 텔레메트리 차트
///  - 오른쪽: 3×3 게이지 대시보드
/// </summary>
public partial class TelemetryTab : UserControl
{
}
