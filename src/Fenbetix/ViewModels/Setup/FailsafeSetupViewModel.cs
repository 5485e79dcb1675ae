using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels.Setup;

/// <summary>Viewmodel backing the failsafes setup page.</summary>
/// <remarks>
/// <para>
/// The page is a thin composition of <see cref="SetupItemViewModel"/>s,
/// each one blocked from writing while the vehicle is armed.
/// </para>
/// <para>
/// The two enable flags (<c>FS_GCS_ENABLE</c>/<c>FS_THR_ENABLE</c>) are
/// combos whose options come from <see cref="FailsafeChoiceItems.For"/> for
/// the current firmware protocol revision, and they are re-resolved when
/// that revision changes.
/// </para>
/// <see cref="GcsEnableItem"/> is exposed separately from its
/// <see cref="Items"/> entry for the GCS-loss warning.
/// </remarks>
public sealed class FailsafeSetupViewModel : ObservableObject, System.IDisposable
{
    /// <summary>
    /// Kept as a field so a firmware revision change can swap its choices. It has no public
    /// property of its own.
    /// </summary>
    private readonly SetupItemViewModel _thrEnableItem;

    public FailsafeSetupViewModel(MainViewModel owner)
    {
        Owner = owner;

        // Read once so both enable combos are built against the same revision.
        int? revision = owner.FirmwareProtocolRevision;
        SetupItemViewModel gcsEnableItem = SetupItemViewModel.BlockedWhileArmed(
            owner, "FS_GCS_ENABLE", "지상국(GCS) 통신 두절 페일세이프",
            "GCS 연결 두절 시 동작",
            FailsafeChoiceItems.For(FailsafeKind.Gcs, revision));
        _thrEnableItem = SetupItemViewModel.BlockedWhileArmed(
            owner, "FS_THR_ENABLE", "RC 두절 페일세이프",
            "수신기 신호가 끊겼을 때 동작",
            FailsafeChoiceItems.For(FailsafeKind.Throttle, revision));
        Items =
        [
            _thrEnableItem,
            SetupItemViewModel.BlockedWhileArmed(
                owner, "FS_THR_TIMEOUT", "RC 스로틀 두절 타임아웃 (초)",
                "RC 신호 두절 판정 대기 시간"),
            gcsEnableItem,
            SetupItemViewModel.BlockedWhileArmed(
                owner, "FS_GCS_TIMEOUT", "GCS 두절 타임아웃 (초)",
                "지상국 하트비트 두절 판정 대기 시간"),
            SetupItemViewModel.BlockedWhileArmed(
                owner, "FS_IMU_TIMEOUT", "IMU 센서 두절 타임아웃 (초)",
                "IMU 센서 응답 지연 허용 한계 시간"),
            SetupItemViewModel.BlockedWhileArmed(
                owner, "FS_CRASH_ANGLE", "전복 감지 각도 (도)",
                "기체 전복(비정상 자세) 판정 기준 각도"),
            SetupItemViewModel.BlockedWhileArmed(
                owner, "FS_CRASH_TIME", "전복 판정 지속 시간 (초)",
                "전복 상태 지속 판정 대기 시간"),
            SetupItemViewModel.BlockedWhileArmed(
                owner, "FS_SAT_PCT", "모터 포화 기준 비율 (%)",
                "모터 출력 최대 도달(포화) 판정 비율"),
            SetupItemViewModel.BlockedWhileArmed(
                owner, "FS_SAT_TIME", "모터 포화 지속 시간 (초)",
                "모터 포화 상태 지속 판정 대기 시간"),
        ];

        GcsEnableItem = gcsEnableItem;
        // Dispose removes this handler. Until then the owner holds a reference to this page.
        owner.PropertyChanged += OnOwnerPropertyChanged;
        // Re-evaluate the GCS-loss warning whenever the selected or typed value changes.
        GcsEnableItem.PropertyChanged += (_, e) =>
        {
            // All three matter because ShowGcsWarning reads SelectedChoice first, then the typed
            // text, then the loaded Value.
            if (e.PropertyName is nameof(SetupItemViewModel.Value)
                or nameof(SetupItemViewModel.SelectedChoice)
                or nameof(SetupItemViewModel.EditText))
            {
                OnPropertyChanged(nameof(ShowGcsWarning));
            }
        };
    }

    public MainViewModel Owner { get; }
    public IReadOnlyList<SetupItemViewModel> Items { get; }
    public SetupItemViewModel GcsEnableItem { get; }

    /// <summary>The "firmware changed this page's contract" message, or <c>null</c>.</summary>
    public string? RevisionNotice => FailsafeChoices.RevisionNotice(Owner.FirmwareProtocolRevision);
    public bool HasRevisionNotice => RevisionNotice is not null;

    /// <summary>The notice for the loaded FLOW_TYPE, or <c>null</c>.</summary>
    public string? FlowNotice => FailsafeChoices.FlowNotice(Owner.FindParameter("FLOW_TYPE")?.Value);
    public bool HasFlowNotice => FlowNotice is not null;

    public string GcsWarningMessage =>
        "지상국이 한 번 잡힌 뒤 연결이 FS_GCS_TIMEOUT초 끊기면 실제로 동작합니다. "
        + "GCS를 껐다 켜도 발동합니다.";

    public bool ShowGcsWarning
    {
        get
        {
            // A picked combo choice wins over anything typed or loaded.
            SetupChoiceItem? choice = GcsEnableItem.SelectedChoice;
            if (choice is not null)
            {
                return choice.Value != 0.0;
            }

            // Typed text that parses wins over the loaded Value. For example, typing "0" hides the
            // warning even when the loaded value is 1. A null or non-double Value shows no
            // warning.
            return GcsEnableItem.TryParseEdit(out double editValue) ? editValue != 0.0 : GcsEnableItem.Value is double value && value != 0.0;
        }
    }

    /// <summary>
    /// Re-resolves the two enable-flag combos' option sets whenever
    /// <see cref="MainViewModel.FirmwareProtocolRevision"/> changes, and
    /// re-raises <see cref="RevisionNotice"/> at the same moment.
    /// </summary>
    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a revision change alters the choice sets. Other owner property changes are ignored
        // here.
        if (e.PropertyName != nameof(MainViewModel.FirmwareProtocolRevision))
        {
            return;
        }

        int? revision = Owner.FirmwareProtocolRevision;
        // Both combos are rebuilt from the same freshly read revision, then the notice is
        // re-raised to match.
        GcsEnableItem.ReplaceChoices(FailsafeChoiceItems.For(FailsafeKind.Gcs, revision));
        _thrEnableItem.ReplaceChoices(FailsafeChoiceItems.For(FailsafeKind.Throttle, revision));
        OnPropertyChanged(nameof(RevisionNotice));
        OnPropertyChanged(nameof(HasRevisionNotice));
    }

    /// <summary>
    /// Only the owner subscription is removed. The GcsEnableItem handler lives exactly as long as
    /// this object.
    /// </summary>
    public void Dispose()
        => Owner.PropertyChanged -= OnOwnerPropertyChanged;

    public string? ArmedWriteNotice =>
        Owner.IsArmed ? "시동 중에는 바꿀 수 없습니다. 시동을 끈 뒤 쓰세요." : null;
    /// <summary>
    /// True exactly when ArmedWriteNotice is non-null.
    /// </summary>
    public bool HasArmedWriteNotice => Owner.IsArmed;

    /// <summary>
    /// Re-evaluates the armed banner and every item's write state, so the
    /// armed-gated failsafe parameters track
    /// <see cref="MainViewModel.IsArmed"/>.
    /// </summary>
    public void RefreshWriteState()
    {
        // Nothing here listens for IsArmed, so the banner and the item gates change only when this
        // method is called.
        OnPropertyChanged(nameof(ArmedWriteNotice));
        OnPropertyChanged(nameof(HasArmedWriteNotice));
        foreach (SetupItemViewModel item in Items)
        {
            item.RefreshWriteState();
        }
    }

    /// <summary>
    /// Reloads every item from the owner's parameters and re-raises the
    /// warnings and notices that depend on them.
    /// </summary>
    public void ReloadFromOwner(bool preserveEdits = false)
    {
        foreach (SetupItemViewModel item in Items)
        {
            item.ReloadFromOwner(preserveEdits);
        }
        // FlowNotice depends on FLOW_TYPE, which is not one of this page's items, so only this
        // reload re-raises it.
        OnPropertyChanged(nameof(ShowGcsWarning));
        OnPropertyChanged(nameof(FlowNotice));
        OnPropertyChanged(nameof(HasFlowNotice));
    }
}
