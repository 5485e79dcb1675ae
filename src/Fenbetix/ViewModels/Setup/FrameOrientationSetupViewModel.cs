/*
 * Lets the user pick frame class, frame type, AHRS orientation and compass orientation on one
 * screen, next to plain cards for compass use, declination, hover throttle and maximum angle. Each
 * of the four choice groups wraps one SetupItemViewModel and shares the CanWriteCards gate.
 * Changing the class refilters the type group. Changes on the owner view model reach the groups
 * through OnOwnerPropertyChanged and RefreshEnabled until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels.Setup;

/// <summary>
/// 기체 형태와 장착 방향을 한 번에 고르는 도우미 탭.
///
/// FRAME_CLASS·FRAME_TYPE·AHRS_ORIENT 세 가지는 사실상 한 덩어리라 한 화면에서 고른다.
///
/// 위험한 파라미터다 — 잘못 고르면 이륙 직후 기체가 뒤집힌다. 그래서 현재 값을
/// 쓸 수 없는 이유가 하나라도 있으면 전부 잠근다.
/// </summary>
public sealed class FrameOrientationSetupViewModel : ObservableObject, IDisposable
{
    private readonly SetupItemViewModel _classItem;
    private readonly SetupItemViewModel _typeItem;
    private readonly SetupItemViewModel _orientItem;
    private readonly SetupItemViewModel _compassOrientItem;
    private bool _isDisposed;

    public FrameOrientationSetupViewModel(MainViewModel owner)
    {
        Owner = owner;

        // 카드의 "현재 값"과 "현재 값과 다름"을 사람이 보는 표시명으로 그린다.
        _classItem = new SetupItemViewModel(owner, "FRAME_CLASS", "프레임 클래스 (기체 형태)");
        _typeItem = new SetupItemViewModel(owner, "FRAME_TYPE", "프레임 타입 (모터 배치)");
        _orientItem = new SetupItemViewModel(owner, "AHRS_ORIENT", "AHRS 센서 장착 방향");

        // TypeGroup is built before ClassGroup because the class group's change callback calls
        // TypeGroup. The lambda reads ClassGroup only when it runs, after the constructor has
        // assigned it.
        TypeGroup = new FrameChoiceGroupViewModel(
            FrameChoices.FrameTypes, _typeItem, "프레임 타입 (FRAME_TYPE)", CanWriteCards);
        // 형태가 바뀌면 타입 목록을 그 형태의 배치로 맞춘다.
        ClassGroup = new FrameChoiceGroupViewModel(
            FrameChoices.FrameClasses, _classItem, "프레임 클래스 (FRAME_CLASS)", CanWriteCards,
            () => TypeGroup.SetSelectedClass(ClassGroup.SelectedValue));
        OrientGroup = new FrameChoiceGroupViewModel(
            FrameChoices.AhrsOrients, _orientItem, "AHRS 센서 장착 방향 (AHRS_ORIENT)", CanWriteCards);

        _compassOrientItem = new SetupItemViewModel(owner, "COMPASS_ORIENT", "나침반 장착 방향");
        CompassOrientGroup = new FrameChoiceGroupViewModel(
            FrameChoices.CompassOrients, _compassOrientItem, "나침반 장착 방향 (COMPASS_ORIENT)",
            CanWriteCards);

        // Narrows the type list to the class already loaded. Without this, the first render would
        // list types for no class until the user touched the class group.
        TypeGroup.SetSelectedClass(ClassGroup.SelectedValue);
        ApplyProtocolRevision();

        CompassItems = new[]
        {
            new SetupItemViewModel(owner, "COMPASS_USE", "나침반 사용",
                "켜면 나침반으로 헤딩을 잡습니다. Loiter·RTL은 나침반이나 GPS 방향 정렬이 있어야 합니다."),
            new SetupItemViewModel(owner, "COMPASS_DEC", "자편각 (도, 동쪽 +)",
                "자북과 진북의 차이. 한국은 서편각이라 음수입니다(지역마다 다름 — 확인하고 넣으세요).")
        };
        Items = new[]
        {
            new SetupItemViewModel(owner, "MOT_THST_HOVER", "호버 스로틀 기준값",
                "기본 호버링 유지 추력 비율"),
            new SetupItemViewModel(owner, "ANGLE_MAX", "최대 경사각 (도)",
                "수평 자세 제어 시 최대 허용 경사각도")
        };

        // This subscription keeps the owner holding a reference to this view model, so Dispose
        // must be called to release it.
        Owner.PropertyChanged += OnOwnerPropertyChanged;
    }

    public MainViewModel Owner { get; }
    public FrameChoiceGroupViewModel ClassGroup { get; }
    public FrameChoiceGroupViewModel TypeGroup { get; }
    public FrameChoiceGroupViewModel OrientGroup { get; }
    public FrameChoiceGroupViewModel CompassOrientGroup { get; }

    /// <summary>나침반 쓰기 카드(COMPASS_USE · COMPASS_DEC).</summary>
    public IReadOnlyList<SetupItemViewModel> CompassItems { get; }

    public string CompassOrientHint =>
        "외장 GPS·나침반 모듈의 화살표가 기체 앞을 향하고 위를 보면 0(정방향).";

    /// <summary>
    /// COMPASS_USE=1인데 보정값이 비어 있으면 PreArm이 막는다 — 미리 경고한다.
    /// </summary>
    public string? CompassWarning
    {
        get
        {
            // A missing or unparsed COMPASS_USE counts as off, so it gives no warning, and so does
            // exactly 0.
            if (Owner.FindParameter("COMPASS_USE")?.Value is not { } useParsed ||
                useParsed == 0.0) return null;
            var x = Owner.FindParameter("COMPASS_OFS_X")?.Value;
            var y = Owner.FindParameter("COMPASS_OFS_Y")?.Value;
            var z = Owner.FindParameter("COMPASS_OFS_Z")?.Value;
            // Lifted nullable comparison: a missing offset (null) is not equal to 0.0, so the
            // warning appears only when all three offsets exist and are exactly zero. For example,
            // X=0, Y=0, Z=null returns null.
            if (x != 0.0 || y != 0.0 || z != 0.0) return null;
            return "나침반을 보정하지 않았습니다 — 시동이 거부됩니다(PreArm: compass not calibrated). IMU 보정 탭에서 먼저 보정하세요.";
        }
    }

    public bool HasCompassWarning => CompassWarning is not null;

    public string? DisabledReason
    {
        get
        {
            // The checks run in priority order, and only the first failing reason is shown. When
            // disconnected, the text is about the connection even if parameters are also missing.
            if (!Owner.IsConnected) return "FC에 연결되어 있지 않아 바꿀 수 없습니다.";
            if (!Owner.HasParameters) return "파라미터를 먼저 읽어야 바꿀 수 있습니다.";
            if (Owner.IsArmed) return "시동 중에는 바꿀 수 없습니다.";
            return null;
        }
    }

    public bool HasDisabledReason => DisabledReason is not null;

    public string OrientNotice =>
        "바꾸면 FC가 저장된 자이로·가속도 오프셋을 새 축으로 자동 변환합니다. " +
        "보드를 실제로 다시 달았다면 IMU 보정 탭에서 가속도(수평) 보정을 다시 하세요.";

    public string OrientHint =>
        "보드를 90° 돌려 달면 롤·피치가 바뀝니다 → yaw 90°/270°";

    public IReadOnlyList<SetupItemViewModel> Items { get; }

    public string WarningNotice =>
        "경고: 프레임이나 센서 장착 방향을 잘못 설정하면 이륙 즉시 기체가 뒤집힐 수 있습니다. 변경 후 반드시 동작을 확인하십시오.";

    public string HudVerificationNotice =>
        "바꾼 뒤 기체를 앞으로 기울였을 때 기본 정보 탭 HUD의 Pitch가 내려가는지 확인";

    /// <summary>
    /// Only the card lists are refreshed here. The choice groups learn about write changes through
    /// RefreshEnabled instead.
    /// </summary>
    public void RefreshWriteState()
    {
        for (var i = 0; i < CompassItems.Count; i++) CompassItems[i].RefreshWriteState();
        for (var i = 0; i < Items.Count; i++) Items[i].RefreshWriteState();
    }
    public void ReloadFromOwner(bool preserveEdits = false)
    {
        // 저장값은 언제나 덮어쓴다 — 방향을 바꿨더니 이전 값이 다시 보이면 안 된다.
        _classItem.ReloadFromOwner(preserveEdits: false);
        _typeItem.ReloadFromOwner(preserveEdits: false);
        _orientItem.ReloadFromOwner(preserveEdits: false);
        _compassOrientItem.ReloadFromOwner(preserveEdits: false);
        // The groups refresh after their items reload, so they read the new stored values.
        ClassGroup.Refresh();
        TypeGroup.Refresh();
        OrientGroup.Refresh();
        CompassOrientGroup.Refresh();
        for (var i = 0; i < CompassItems.Count; i++) CompassItems[i].ReloadFromOwner(preserveEdits);
        OnPropertyChanged(nameof(CompassWarning));
        OnPropertyChanged(nameof(HasCompassWarning));
        // Runs after ClassGroup.Refresh, so the type list follows the reloaded class and not the
        // previous one.
        TypeGroup.SetSelectedClass(ClassGroup.SelectedValue);
        for (var i = 0; i < Items.Count; i++) Items[i].ReloadFromOwner(preserveEdits);
        // Reloading can change HasParameters-dependent state, so the write gate and disabled text
        // are re-announced.
        RefreshEnabled();
    }

    public void Dispose()
    {
        // Makes Dispose safe to call twice without a second unsubscribe.
        if (_isDisposed) return;
        _isDisposed = true;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
    }

    /// <summary>
    /// IsBusy locks the groups without producing a DisabledReason text, so a busy FC shows no
    /// explanation.
    /// </summary>
    private bool CanWriteCards() => DisabledReason is null && !Owner.IsBusy;

    private void ApplyProtocolRevision()
    {
        ClassGroup.SetProtocolRevision(Owner.FirmwareProtocolRevision);
        TypeGroup.SetProtocolRevision(Owner.FirmwareProtocolRevision);
    }

    private void OnOwnerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // These four properties are the inputs of DisabledReason and CanWriteCards. Any of them
        // re-evaluates every group's write state.
        if (e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsArmed)
            or nameof(MainViewModel.IsBusy) or nameof(MainViewModel.HasParameters))
        {
            RefreshEnabled();
            return;
        }

        // Only the class and type groups take the protocol revision. The orientation groups ignore
        // it.
        if (e.PropertyName == nameof(MainViewModel.FirmwareProtocolRevision))
            ApplyProtocolRevision();
    }

    private void RefreshEnabled()
    {
        OnPropertyChanged(nameof(DisabledReason));
        OnPropertyChanged(nameof(HasDisabledReason));
        ClassGroup.NotifyCanWriteChanged();
        TypeGroup.NotifyCanWriteChanged();
        OrientGroup.NotifyCanWriteChanged();
        CompassOrientGroup.NotifyCanWriteChanged();
    }
}

/// <summary>
/// One selectable option. Value is the parameter number written to the FC, and Label and
/// DisplayText are the texts shown for it.
/// </summary>
public sealed record SetupChoiceItem(double Value, string Label, string DisplayText)
{
    /// <summary>
    /// Overrides the record's generated member dump, so any control that displays items through
    /// ToString shows DisplayText.
    /// </summary>
    public override string ToString() => DisplayText;
}
