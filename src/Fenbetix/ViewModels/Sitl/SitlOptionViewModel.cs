using CommunityToolkit.Mvvm.ComponentModel;

namespace Fenbetix.ViewModels.Sitl;

/// <summary>
/// fc_sitl 실행 옵션 하나 — 환경 변수 이름과 켬/끔(플래그) 또는 값(값 옵션).
/// 켠 플래그는 "1"로, 채운 값은 그 글자로 넘긴다.
/// </summary>
public sealed partial class SitlOptionViewModel : ObservableObject
{
    public SitlOptionViewModel(string name, string label, bool isValue = false, string? hint = null)
    {
        Name = name;
        Label = label;
        IsValue = isValue;
        Hint = hint;
    }

    /// <summary>환경 변수 이름.</summary>
    public string Name { get; }

    public string Label { get; }

    /// <summary>
    /// Several options are created with an empty label. For those, HasLabel is false.
    /// </summary>
    public bool HasLabel => Label.Length > 0;

    public bool IsValue { get; }

    /// <summary>값 칸의 입력 형식 안내.</summary>
    public string? Hint { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EnvironmentValue))]
    private bool _isOn;

    /// <summary>다른 설정과 겹쳐 지금 쓸 수 없으면 false — 그동안 환경에 넘기지 않는다.</summary>
    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EnvironmentValue))]
    private string _value = string.Empty;

    /// <summary>넘길 환경 변수 값. 넘기지 않으면 null이다.</summary>
    public string? EnvironmentValue => IsValue
        ? string.IsNullOrWhiteSpace(Value) ? null : Value.Trim()
        : IsOn ? "1" : null;
}
