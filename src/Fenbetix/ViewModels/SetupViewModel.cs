/*
 * Groups the frame orientation, flight mode, battery and failsafe setup models, each built from
 * the same MainViewModel. It listens to the owner's PropertyChanged: a parameter change reloads
 * all four while keeping edits, and a connection, busy or armed change only refreshes whether each
 * one can be written. The public reload command instead drops edits. Dispose unsubscribes from the
 * owner before disposing the four children and does nothing on a second call.
 */
using Fenbetix.ViewModels.Setup;

namespace Fenbetix.ViewModels;

/// <summary>
/// 설정 탭. 프레임 방향·비행 모드·배터리·페일세이프 하위 모델을 묶고, Owner의 파라미터가 바뀌면 다시 읽히게 하고
/// 연결·작업·시동 상태가 바뀌면 쓰기 가능 상태를 새로 고친다.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject, IDisposable
{
    private bool _isDisposed;
    /// <summary>
    /// Built on first read of TabView and reused after that.
    /// </summary>
    private LazyView? _tabView;

    public SetupViewModel(MainViewModel owner)
    {
        Owner = owner;
        FrameOrientation = new(owner);
        FlightMode = new(owner);
        Battery = new(owner);
        Failsafe = new(owner);
        Owner.PropertyChanged += OnOwnerPropertyChanged;
    }

    public MainViewModel Owner { get; }
    /// <summary>
    /// The deferred action calls ApplyTelemetry on Battery and FlightMode only; FrameOrientation
    /// and Failsafe have no such step.
    /// </summary>
    public LazyView TabView => _tabView ??= new LazyView(() =>
    {
        Battery.ApplyTelemetry();
        FlightMode.ApplyTelemetry();
    });

    public FrameOrientationSetupViewModel FrameOrientation { get; }
    public FlightModeSetupViewModel FlightMode { get; }
    public BatterySetupViewModel Battery { get; }
    public FailsafeSetupViewModel Failsafe { get; }

    public bool HasParameters => Owner.HasParameters;
    public string NoParametersNotice => "파라미터를 아직 읽지 않았습니다. 먼저 '파라미터' 탭에서 [전체 읽기]를 실행하세요.";
    public string ParameterHelpNotice => "이 화면의 값을 FC에서 다시 읽으려면 '파라미터' 탭의 [전체 읽기]를 사용하세요.";
    public string SaveToFlashNotice => "쓴 값은 휘발성 메모리에만 반영됩니다. 전원을 껐다 켜도 유지하려면 반드시 [플래시 저장]을 누르세요.";

    /// <summary>
    /// A user-triggered reload passes false, so pending edits are discarded and every value is
    /// taken from the owner again.
    /// </summary>
    [RelayCommand]
    public void ReloadAll() => ReloadAll(preserveEdits: false);

    private void ReloadAll(bool preserveEdits)
    {
        FrameOrientation.ReloadFromOwner(preserveEdits);
        FlightMode.ReloadFromOwner(preserveEdits);
        Battery.ReloadFromOwner(preserveEdits);
        Failsafe.ReloadFromOwner(preserveEdits);
        // HasParameters only forwards the owner's value, so it has to be raised here by hand for
        // bindings to see the change.
        OnPropertyChanged(nameof(HasParameters));
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reloads caused by the owner pass true, so a parameter refresh doesn't wipe out what the
        // user is in the middle of editing.
        if (e.PropertyName is nameof(MainViewModel.HasParameters) or nameof(MainViewModel.Parameters))
            ReloadAll(preserveEdits: true);
        else if (e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsBusy) or nameof(MainViewModel.IsArmed))
        {
            FrameOrientation.RefreshWriteState();
            FlightMode.RefreshWriteState();
            Battery.RefreshWriteState();
            Failsafe.RefreshWriteState();
        }
    }

    public void Dispose()
    {
        // The flag makes a repeated Dispose a no-op, so the handler is never removed twice and the
        // children are never disposed twice.
        if (_isDisposed)
            return;

        _isDisposed = true;

        Owner.PropertyChanged -= OnOwnerPropertyChanged;

        FrameOrientation.Dispose();
        FlightMode.Dispose();
        Battery.Dispose();
        Failsafe.Dispose();
    }
}
