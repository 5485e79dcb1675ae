using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels;

/// <summary>
/// FC 나침반(자기장계) 보정. 기체를 모든 면으로 천천히 돌리면 펌웨어의 보정이 진행되고, 끝나면 오프셋(`COMPASS_OFS_*`) 세
/// 값이 FC 메모리에 쓰인다. FC가 플래시에 저장하지 않았다고 보고하면 그 FC에 미저장 표시를 세운다.
/// </summary>
/// <remarks>
/// 진행률 막대는 항목 수가 아니라 펌웨어가 보고하는 완료율을 보여 준다. 구체는 측정한 자기장 벡터의 점 구름이다.
///
/// 시작 버튼은 <see cref="CannotStartReason"/>이 있으면 막는다 — 연결되지 않았거나, 시동 중이거나, 펌웨어가 보정을 지원하지 않거나,
/// 보정이 진행 중일 때다.
/// </remarks>
public sealed partial class CompassCalibrationViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Non-null only while a calibration runs. Cancel and Dispose cancel through it, and
    /// StartAsync's finally disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private bool _isDisposed;

    /// <summary>측정한 자기장 벡터의 점 구름(최대 3000점).</summary>
    public MagPointCloud PointCloud { get; } = new(MagPointCloud.DefaultCapacity);

    /// <summary>
    /// Subscribes to owner events. Dispose detaches them; until then the owner keeps this view
    /// model reachable.
    /// </summary>
    public CompassCalibrationViewModel(MainViewModel owner)
    {
        Owner = owner;
        Owner.PropertyChanged += OnOwnerPropertyChanged;
        Owner.TelemetryBatchApplied += UpdateMagDetected;
    }

    public MainViewModel Owner { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CannotStartReason))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(CancelCommand), nameof(EnableCompassUseCommand))]
    [NotifyPropertyChangedFor(nameof(HasSphereView), nameof(CoverageText))]
    private bool _isCalibrating;

    [ObservableProperty]
    private int _progressPercent;

    /// <summary>펌웨어가 보고한 완료율 비트맵. 아직 받지 못했으면 null이다 — 받았지만 비었을 수 있다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CoverageText))]
    private byte[]? _completionMask;

    /// <summary>지금 가리키는 방향. 펌웨어의 진행 보고에서 온다.</summary>
    [ObservableProperty]
    private MagVector? _direction;

    /// <summary>구체 표시가 바뀔 때마다 오른다 — <see cref="PointCloud"/>가 안에서 바뀌어도 다시 그리게 한다.</summary>
    [ObservableProperty]
    private int _sphereRevision;

    /// <summary>마지막 보정이 성공했나. COMPASS_USE를 켜라는 안내(<see cref="ShowEnableUse"/>)를 보일지 정한다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEnableUse))]
    [NotifyCanExecuteChangedFor(nameof(EnableCompassUseCommand))]
    private bool _lastSucceeded;

    /// <summary>COMPASS_USE를 쓰는 중이다. 그동안 쓰기 명령을 막는다.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnableCompassUseCommand))]
    private bool _isWritingUse;

    /// <summary>COMPASS_USE 쓰기 결과 문구. <see cref="ErrorMessage"/>와 섞지 않는다 — 보정은 성공했고 이건 그 뒤의 별도 동작이다.</summary>
    [ObservableProperty]
    private string? _useWriteMessage;

    [ObservableProperty]
    private string? _resultMessage;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>시스템 상태로 판단한 자기장계 장착 여부. null: FC 보고 없음.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMagDetected), nameof(IsMagMissing))]
    private bool? _magDetected;

    /// <summary>마지막 보정의 종료 상태 문구("완료 · 적합도 …"/"실패 · 다시 하세요"/"취소됨"). 보정이 끝난 뒤 <see cref="CoverageText"/>
    /// 대신 보인다. 보정 중에는 쓰지 않고 시작·종료 시점에만 정한다.</summary>
    private string? _finishedStatus;

    /// <summary>
    /// The sphere stays visible after a run while points or a mask remain. The next start clears
    /// both.
    /// </summary>
    public bool HasSphereView => IsCalibrating || PointCloud.Count > 0 || CompletionMask is not null;

    /// <summary>구체 아래의 덮은 구역·점 수 문구. 보정이 끝났으면 종료 상태 문구를 보인다.</summary>
    public string CoverageText
    {
        get
        {
            // After a run the end status replaces the coverage counts. During a run it is ignored
            // even if set.
            if (!IsCalibrating && _finishedStatus is { } status)
            {
                return status;
            }
            byte[]? mask = CompletionMask;
            // Example: with a mask for which CountFilled returns 37 and 512 points, this reads "덮은
            // 구역 37/80 · 점 512개". With no mask and no points outside a run, the text is empty.
            return mask is null
                ? PointCloud.Count > 0 || IsCalibrating
                    ? $"점 {PointCloud.Count}개 · 펌웨어가 덮은 구역을 알려 주지 않음"
                    : string.Empty
                : $"덮은 구역 {MagCalSphere.CountFilled(mask)}/{80} · 점 {PointCloud.Count}개";
        }
    }

    /// <summary>기체를 돌리는 짧은 안내.</summary>
    public string TipText => "기체를 천천히 회전시키세요. 각 면(위·아래·앞·뒤·양옆)이 모든 방향을 향하도록 합니다.";

    /// <summary>보정이 성공했고 <c>COMPASS_USE</c>가 0이면 켜라는 안내를 보인다.</summary>
    public bool ShowEnableUse => LastSucceeded && Owner.FindParameter("COMPASS_USE")?.Value == 0;

    /// <summary>자기장계 보유 여부는 FC 보고에서 온다(지어내지 않음).</summary>
    public bool IsMagDetected => MagDetected == true;
    public bool IsMagMissing => MagDetected == false;

    /// <summary>COMPASS_USE를 0→1로 바꾸는 데 따르는 조건을 알린다.</summary>
    public string EnableUseHint => "헤딩에 나침반을 쓰려면 COMPASS_USE를 1로 켜세요. 켠 뒤 오프셋이 모두 0이면 FC가 \"PreArm: compass not calibrated\"로 시동을 거부합니다.";

    /// <summary>기체를 들고 모든 방향으로 천천히 돌리는 안내.</summary>
    public string Instructions => "기체를 들고 위·아래·앞·뒤·왼쪽·오른쪽이 한 번씩 땅을 향하도록 천천히 돌리세요. 90초 안에 끝내야 합니다. 모터·금속 물체·전선에서 떨어져서 하세요.";

    /// <summary>FC가 규약 판을 알려 주지 않았거나, 보정을 지원하지 않는 판(3보다 작은 판)이거나, 모르는 판(8보다 큰 판)이면 경고한다.</summary>
    public string? RevisionNotice
    {
        get
        {
            int? revision = Owner.FirmwareProtocolRevision;
            if (revision is null)
            {
                return "FC가 펌웨어 판을 알려 주지 않았습니다. 나침반 보정은 펌웨어 0.3.0(규약 판 3) 이상에서만 됩니다.";
            }
            // Revisions 3 through 8 give no notice. Null is handled above because no pattern here
            // matches it.
            return revision.Value switch
            {
                < 3 => "이 FC 펌웨어는 나침반 보정을 지원하지 않습니다. 0.3.0(규약 판 3) 이상으로 올리세요.",
                > 8 => $"규약 판 {Owner.FirmwareProtocolRevision}은 이 xgcs가 모르는 판입니다. 나침반 보정이 다르게 동작할 수 있습니다.",
                _ => null,
            };
        }
    }

    /// <summary>경고(<see cref="RevisionNotice"/>)가 있나. XAML 바인딩용이다. 값은 <see cref="RevisionNotice"/>에서 파생하므로
    /// 같이 통지해 갱신한다(<see cref="Refresh"/>).</summary>
    public bool HasRevisionNotice => RevisionNotice is not null;

    /// <summary>보정 후 FC의 현재 오프셋. 보정은 FC가 직접 적용하므로 "적용" 버튼이 없다.</summary>
    public string OffsetX => Format(Owner.FindParameter("COMPASS_OFS_X")?.Value);
    public string OffsetY => Format(Owner.FindParameter("COMPASS_OFS_Y")?.Value);
    public string OffsetZ => Format(Owner.FindParameter("COMPASS_OFS_Z")?.Value);

    public string UseText => Owner.FindParameter("COMPASS_USE")?.Value switch
    {
        0 => "COMPASS_USE 0 — 헤딩에 쓰지 않습니다. 보정한 뒤 켜세요.",
        { } => "COMPASS_USE 1 — 헤딩에 씁니다.",
        null => "COMPASS_USE: —",
    };

    /// <summary>보정을 시작할 수 없는 이유. 버튼의 tooltip이다. 없으면 null이다.</summary>
    public string? CannotStartReason
    {
        get
        {
            if (!Owner.IsConnected || Owner.FpgaFc is null)
            {
                return "FC에 연결되어 있지 않습니다.";
            }
            if (Owner.IsArmed)
            {
                return "시동 중에는 보정할 수 없습니다.";
            }
            int? revision = Owner.FirmwareProtocolRevision;
            // Only a reported revision below 3 blocks the start. An unknown revision still allows
            // it, though RevisionNotice warns about it.
            if (revision is { } real && real < 3)
            {
                return "펌웨어가 나침반 보정을 지원하지 않습니다(0.3.0 이상 필요).";
            }
            return IsCalibrating ? "보정이 진행 중입니다." : null;
        }
    }

    private bool CanStart() => CannotStartReason is null;
    private bool CanCancel() => IsCalibrating;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // 보정을 보낸 FC를 고정한다 — 끝난 뒤 아직 같은 FC인지 비교한다.
        FpgaFcProtocol? fc = Owner.FpgaFc;
        if (fc is null)
        {
            return;
        }
        // Checked again through IsArmedNow at the moment of starting; the button's enabled state
        // is computed from IsArmed.
        if (Owner.IsArmedNow)
        {
            ResultMessage = null;
            ErrorMessage = "시동 중에는 보정할 수 없습니다.";
            return;
        }
        // The source exists before IsCalibrating turns true, so the cancel command, enabled by
        // IsCalibrating, always has something to cancel.
        _cancellation = new CancellationTokenSource();
        IsCalibrating = true;
        ProgressPercent = 0;
        ResultMessage = null;
        ErrorMessage = null;
        UseWriteMessage = null;
        LastSucceeded = false;
        _finishedStatus = null;
        // Everything left from the previous run is cleared before the first report can arrive.
        // BumpSphere then makes the views redraw the empty state.
        PointCloud.Clear();
        CompletionMask = null;
        Direction = null;
        BumpSphere();

        // Progress<T> captures the current synchronization context, so when started from the UI
        // thread both callbacks run there.
        Progress<MagCalProgressInfo> progress = new(ApplyProgress);
        Progress<MagVector> sampleProgress = new(AddFieldSample);
        try
        {
            MagCalResult result = await fc.CalibrateCompassAsync(progress, sampleProgress, _cancellation.Token);
            if (result.Success)
            {
                LastSucceeded = true;
                _finishedStatus = $"완료 · 적합도 {result.Fitness:0.0} mGauss";
                // 성공했으니 모든 구역을 채운 것이다 — 빈 칸 표시가 남지 않게 한다.
                if (CompletionMask is not null)
                {
                    CompletionMask = Enumerable.Repeat((byte)0xFF, CompletionMask.Length).ToArray();
                    BumpSphere();
                }
                ResultMessage = $"보정 끝 — 오프셋 X {result.OffsetX:0} · Y {result.OffsetY:0} · Z {result.OffsetZ:0} mGauss, " + $"적합도 {result.Fitness:0.0} mGauss. " + (result.Autosaved ? "FC가 저장했습니다." : "FC가 저장하지 않았다고 보고했습니다 — 플래시 저장을 하세요.");
                // 보정한 FC에 미저장 표시를 세운다 — 자동 저장이 아니면 끌 때 플래시 저장 절차가 이어진다.
                if (!result.Autosaved && ReferenceEquals(Owner.FpgaFc, fc))
                {
                    // The mark is skipped when the owner switched to another FC during the run, so
                    // a different FC is not flagged.
                    Owner.MarkUnsavedToFlash(["COMPASS_OFS_X", "COMPASS_OFS_Y", "COMPASS_OFS_Z"]);
                }
                // 보정이 기록한 오프셋을 현재 값으로 올린다 — 파라미터를 다시 읽는다.
                if (Owner.ReadParametersCommand.CanExecute(null))
                {
                    await Owner.ReadParametersCommand.ExecuteAsync(null);
                }
            }
            else
            {
                _finishedStatus = "실패 · 다시 하세요";
                ErrorMessage = $"보정 실패 — 기체를 모든 면으로 돌리지 못했거나 주변 자기장이 고르지 않습니다(적합도 {result.Fitness:0.0} mGauss). " + "위·아래·앞·뒤·왼쪽·오른쪽이 한 번씩 땅을 향하도록 돌리고, 금속·전선에서 떨어져 다시 하세요.";
            }
        }
        catch (OperationCanceledException)
        {
            _finishedStatus = "취소됨";
            ErrorMessage = "취소했습니다.";
        }
        catch (Exception exception)
        {
            // Other failures leave _finishedStatus null, so after the run CoverageText shows the
            // coverage counts instead of an end status.
            ErrorMessage = exception.Message;
        }
        finally
        {
            // Cleared before IsCalibrating turns false, so a late cancel finds no disposed source.
            _cancellation?.Dispose();
            _cancellation = null;
            IsCalibrating = false;
            // _finishedStatus는 관찰 속성이 아니므로 종료와 함께 명시 통지한다.
            OnPropertyChanged(nameof(CoverageText));
            // Refresh rereads offsets and COMPASS_USE and re-enables Start now that IsCalibrating
            // is false.
            Refresh();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cancellation?.Cancel();

    /// <summary><see cref="Progress{T}"/> 콜백 — 진행률·비트맵·방향을 펌웨어 보고에서 받아 화면 상태로 옮긴다.</summary>
    public void ApplyProgress(MagCalProgressInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        ProgressPercent = info.CompletionPct;
        // The reported mask replaces the previous one, including with null, rather than being
        // merged.
        CompletionMask = info.CompletionMask;
        Direction = info.Direction;
        BumpSphere();
    }

    /// <summary>한 측정의 자기장 벡터를 구체에 찍는다. 점 구름이 점을 받았을 때만 구체를 갱신한다.</summary>
    public void AddFieldSample(MagVector sample)
    {
        // Add returns false when the cloud does not take the sample, and then no redraw is
        // triggered.
        if (PointCloud.Add(sample))
        {
            BumpSphere();
        }
    }

    private void BumpSphere()
    {
        // PointCloud keeps the same instance, so this counter is what tells bindings that its
        // contents changed.
        SphereRevision++;
        OnPropertyChanged(nameof(HasSphereView));
        OnPropertyChanged(nameof(CoverageText));
    }

    /// <summary>
    /// Disabled during a run and while a write is pending, so only one COMPASS_USE write runs at a
    /// time.
    /// </summary>
    private bool CanEnableCompassUse() => ShowEnableUse && !IsWritingUse && !IsCalibrating;

    /// <summary>COMPASS_USE를 1로 쓴다 — 보정 완료 뒤 "COMPASS_USE를 켜세요" 안내의 버튼이다.</summary>
    [RelayCommand(CanExecute = nameof(CanEnableCompassUse))]
    private async Task EnableCompassUseAsync()
    {
        if (Owner.IsArmedNow)
        {
            UseWriteMessage = "시동 중에는 파라미터를 쓸 수 없습니다. 시동을 끈 뒤 다시 하세요.";
            return;
        }
        if (Owner.FindParameter("COMPASS_USE") is null)
        {
            UseWriteMessage = "FC 파라미터에 COMPASS_USE가 없습니다.";
            return;
        }
        IsWritingUse = true;
        try
        {
            // Uses CancellationToken.None, so disposing this view model does not cut the write
            // short. A null message leads to the success text; any other message is shown as
            // returned.
            string? message = await Owner.WriteParameterValueAsync("COMPASS_USE", 1, CancellationToken.None);
            UseWriteMessage = message ?? $"COMPASS_USE를 1로 썼습니다. {Owner.WrittenValueNote}";
        }
        finally
        {
            // Refresh runs even when the write throws, so ShowEnableUse and UseText follow the
            // current COMPASS_USE value.
            IsWritingUse = false;
            Refresh();
        }
    }

    private void UpdateMagDetected()
    {
        // When disconnected no status is passed, so an earlier FC's report is not used to decide.
        FcSystemStatus? status = Owner.IsConnected ? Owner.FpgaFc?.SystemStatus : null;
        MagDetected = FcSystemStatus.Fresh(status, DateTimeOffset.UtcNow)?.IsPresent(FcSensor.Mag); // 오래된 보고로는 판정하지 않는다.
    }

    public void Refresh()
    {
        UpdateMagDetected();
        OnPropertyChanged(nameof(OffsetX));
        OnPropertyChanged(nameof(OffsetY));
        OnPropertyChanged(nameof(OffsetZ));
        OnPropertyChanged(nameof(UseText));
        OnPropertyChanged(nameof(ShowEnableUse));
        OnPropertyChanged(nameof(HasSphereView));
        EnableCompassUseCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(RevisionNotice));
        OnPropertyChanged(nameof(HasRevisionNotice)); // RevisionNotice에서 파생: 판이 바뀌면 둘 다 바뀐다.
        OnPropertyChanged(nameof(CannotStartReason));
        StartCommand.NotifyCanExecuteChanged();
    }

    private static string Format(double? value) => value is { } number ? number.ToString("0.000") : "—";

    private void OnOwnerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these owner properties feed offsets, COMPASS_USE, revision and start conditions;
        // other changes skip the refresh.
        if (e.PropertyName is nameof(MainViewModel.HasParameters) or nameof(MainViewModel.Parameters) or nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsArmed) or nameof(MainViewModel.FirmwareProtocolRevision) or nameof(MainViewModel.FpgaFc))
        {
            Refresh();
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;
        // Cancels a running calibration but leaves disposing the source to StartAsync's finally.
        _cancellation?.Cancel();
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
        Owner.TelemetryBatchApplied -= UpdateMagDetected;
    }
}
