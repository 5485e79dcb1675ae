using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Fenbetix.ViewModels;
using Fenbetix.Views.Tabs;

namespace Fenbetix.Views;

public partial class MainView : UserControl
{
    // ── 인라인 문서 도킹 드래그 재배치 ─────────────────────────────
    private enum DockDragKind { None, Nav, Side, Messages }
}
