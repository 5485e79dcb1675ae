using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Fenbetix.Controls;

/// <summary>
/// 메뉴 레일의 탭 하나 — 그룹 머리(<see cref="Group"/>)와 아이콘(<see cref="Icon"/>)을 가진 TabItem.
/// 모양은 NavRail.axaml이 그린다: 넓은 창에서는 아이콘과 라벨, 아이콘 레일(railIcons)에서는 아이콘만.
/// </summary>
public class NavRailItem : TabItem
{
    public static readonly StyledProperty<string?> GroupProperty =
        AvaloniaProperty.Register<NavRailItem, string?>(nameof(Group));

    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<NavRailItem, Geometry?>(nameof(Icon));

    private static readonly Lazy<IControlTemplate> RailItemTemplate =
        new(() => (IControlTemplate)AvaloniaXamlLoader.Load(new Uri("avares://Fenbetix/Controls/NavRail.axaml")));

    public NavRailItem()
    {
        Template = RailItemTemplate.Value;
    }

    /// <summary>TabItem의 테마(글꼴·선택 색)를 그대로 쓴다.</summary>
    protected override Type StyleKeyOverride => typeof(TabItem);

    /// <summary>이 탭 위에 보일 그룹 이름 — 없으면 머리를 그리지 않는다.</summary>
    public string? Group
    {
        get => GetValue(GroupProperty);
        set => SetValue(GroupProperty, value);
    }

    /// <summary>레일에 그릴 아이콘.</summary>
    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
