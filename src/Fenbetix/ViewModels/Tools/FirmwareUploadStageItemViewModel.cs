using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Firmware;

namespace Fenbetix.ViewModels.Tools;

/// <summary>펌웨어 업로드 단계 진행 패널의 단일 단계 ViewModel입니다.</summary>
/// <remarks>
/// 상태(대기/진행 중/완료/실패)와 색상은 이 VM에만 둡니다. View 코드빈하인드는 색상
/// 로직을 갖지 않고 <see cref="StatusBrush"/> 바인딩으로만 표시합니다.
/// </remarks>
public sealed partial class FirmwareUploadStageItemViewModel : ObservableObject
{
    // 진한 파랑 — 진행 중
    private static readonly IImmutableSolidColorBrush ActiveBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
    // 녹색 — 완료
    private static readonly IImmutableSolidColorBrush SuccessBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10));
    // 빨강 — 실패
    private static readonly IImmutableSolidColorBrush ErrorBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(0xD1, 0x34, 0x38));
    // 회색 — 대기 (기본)
    private static readonly IImmutableSolidColorBrush PendingBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80));

    /// <summary>
    /// Each flag notifies only the derived properties that read it, so a new derived property needs
    /// its own NotifyPropertyChangedFor on every flag it uses.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIndicator))]
    [NotifyPropertyChangedFor(nameof(HasStatusIndicator))]
    [NotifyPropertyChangedFor(nameof(StatusBrush))]
    [NotifyPropertyChangedFor(nameof(StageFontWeight))]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIndicator))]
    [NotifyPropertyChangedFor(nameof(HasStatusIndicator))]
    [NotifyPropertyChangedFor(nameof(StatusBrush))]
    [NotifyPropertyChangedFor(nameof(StageOpacity))]
    private bool _isCompleted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIndicator))]
    [NotifyPropertyChangedFor(nameof(HasStatusIndicator))]
    [NotifyPropertyChangedFor(nameof(StatusBrush))]
    private bool _isFailed;

    [ObservableProperty] private string _detailText = string.Empty;

    public FirmwareUploadStageItemViewModel(FirmwareUploadStage stage, int number, string title)
    {
        Stage = stage;
        StageNumber = number;
        Name = title;
        // For example, (3, "Verify") gives Title "3. Verify" and Name "Verify".
        Title = $"{number}. {title}";
    }

    /// <summary>업로드 단계 식별자입니다.</summary>
    public FirmwareUploadStage Stage { get; }

    /// <summary>단계 번호입니다.</summary>
    public int StageNumber { get; }

    /// <summary>단계 이름입니다 (번호 없음, 예 "Unlock").</summary>
    public string Name { get; }

    /// <summary>번호를 붙인 표시 텍스트입니다 (예: "1. Unlock").</summary>
    public string Title { get; }

    /// <summary>인라인 단계 인디케이터(` [진행 중]`/` ✓`/` ✗`). 진행 중이 아니고
    /// 완료/실패도 아닌 대기 상태면 빈 문자열입니다.</summary>
    public string StatusIndicator
    {
        get
        {
            // The flags are not exclusive, so failed wins over completed, and completed wins over
            // active. A failed stage that is still active shows ✗, and StatusBrush follows the
            // same order.
            if (IsFailed) return " ✗";
            if (IsCompleted) return " ✓";
            return IsActive ? " [진행 중]" : string.Empty;
        }
    }

    /// <summary>인라인 단계 인디케이터의 표시 여부입니다. 대기 상태면 false입니다.</summary>
    public bool HasStatusIndicator => IsFailed || IsCompleted || IsActive;

    /// <summary>단계 상태를 나타내는 브러시입니다. 대기=회색, 진행 중=파랑,
    /// 완료=녹색, 실패=빨강.</summary>
    public IBrush StatusBrush
    {
        get
        {
            if (IsFailed) return ErrorBrush;
            if (IsCompleted) return SuccessBrush;
            return IsActive ? ActiveBrush : PendingBrush;
        }
    }

    /// <summary>진행 중 단계는 SemiBold, 그 외 단계는 Normal 글꼴 굵기입니다.</summary>
    public FontWeight StageFontWeight => IsActive ? FontWeight.SemiBold : FontWeight.Normal;

    /// <summary>완료된 단계는 약간 희미하게, 그 외(대기/진행 중/실패)는 불투명하게 표시합니다.</summary>
    public double StageOpacity => IsCompleted ? 0.7 : 1.0;

    /// <summary>업로드 시작 시 모든 표시를 대기 상태로 되돌립니다.</summary>
    public void Reset()
    {
        // Every flag goes through its property, so each derived value raises a change as it falls
        // back to pending.
        IsActive = false;
        IsCompleted = false;
        IsFailed = false;
        DetailText = string.Empty;
    }
}
