/*
 * Runs a firmware simulator (SITL) from the UI. It can import sources from a Windows clone into a
 * WSL distro, build fc_sitl there, and start either that build or the bundled one, with the chosen
 * options passed as environment variables. StartAsync checks the inputs, launches through
 * ISitlHost, hands the run to ObserveExitAsync, and can wait for the MAVLink port before asking
 * the owner to connect. StartAsync, StopAsync, OnListenFailureAsync and ObserveExitAsync share
 * _run, _runPort and RunState, and each checks that _run is still its own run before changing
 * state. Settings are restored in the constructor and saved on each persisted change, except while
 * _restoring is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Sitl;
using Fenbetix.Core.Link;
using Fenbetix.Core.Settings;
using Fenbetix.Core.Sitl;

namespace Fenbetix.ViewModels.Sitl;

/// <summary>
/// SITL 섹션 — WSL에서 펌웨어를 가져와 빌드하고 fc_sitl을 실행하거나, 설치본에 포함된 SITL을 실행한다.
/// 실행 옵션은 환경 변수로 넘기고, MAVLink 포트(base)가 열리면 주 창의 링크로 자동 연결한다.
/// TCP 텍스트 콘솔(base+2)에는 따로 붙을 수 있다.
/// </summary>
/// <remarks>
/// 출력 로그와 콘솔 텍스트는 워커 스레드에서 큐에 쌓고 UI 스레드에서 한 번에 비운다.
/// fc_sitl 출력에서 포트를 열지 못한 것을 감지하면 실행을 실패로 표시하고 멈추며, base 포트에 10을 더한 값을 제시한다.
/// </remarks>
public sealed partial class SitlViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>MAVLink 포트가 열리기를 기다리는 상한 — 넘기면 자동 연결하지 않는다.</summary>
    public static readonly TimeSpan AutoConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Line limit passed to the capped run/build log; the matching console limit follows.
    /// </summary>
    public const int MaxLogLines = 2000;

    /// <summary>콘솔 뷰에 남기는 최대 줄 수.</summary>
    public const int MaxConsoleLines = 1000;

    /// <summary>SITL의 MAVLink·콘솔 포트에 연결할 주소.</summary>
    private const string LocalHost = "127.0.0.1";

    /// <summary>
    /// OnPropertyChanged calls Save only for names in this set, so status, log and run-state
    /// changes never write settings. The Flags and Values options are saved through OnOptionChanged
    /// instead.
    /// </summary>
    private static readonly HashSet<string> PersistedProperties =
    [
        nameof(SelectedDistro), nameof(WorkFolder), nameof(WindowsClonePath), nameof(GitRef),
        nameof(UseLocalHead), nameof(UseExistingFolder), nameof(ExistingFolder),
        nameof(Bmp581), nameof(Mmc5983),
        nameof(BasePort), nameof(Duration), nameof(AutoConnect), nameof(UseBundled),
    ];

    /// <summary>
    /// Does the WSL and bundled work: listing distros, importing, building, and starting or
    /// stopping runs.
    /// </summary>
    private readonly ISitlHost _host;
    private readonly CappedTextLog _log = new(MaxLogLines);
    private readonly CappedTextLog _console = new(MaxConsoleLines);

    /// <summary>로그 줄 큐 — 어느 스레드에서든 쌓고, UI 스레드에서 비우며 플러시는 한 번만 Post한다.</summary>
    private readonly ConcurrentQueue<string> _pendingLog = new();

    /// <summary>콘솔 텍스트 큐 — 워커 스레드에서 쌓고, UI 스레드에서 비우며 플러시는 한 번만 Post한다.</summary>
    private readonly ConcurrentQueue<string> _pendingConsole = new();
    /// <summary>
    /// Each holds 0 or 1, set with Interlocked. A value of 1 means a flush has been posted to the
    /// UI thread but has not run yet, so further enqueues do not post again.
    /// </summary>
    private int _logFlushScheduled;
    private int _consoleFlushScheduled;

    /// <summary>
    /// Every operation token is linked to this source through Link, so cancelling it at the end of
    /// DisposeAsync cancels any import, build, probe or send still pending.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// While true, Save does nothing. Restore and the distro-list refill set it so their property
    /// writes are not saved back.
    /// </summary>
    private bool _restoring;
    private bool _disposed;
    /// <summary>
    /// The run currently owned by the view model, or null. ObserveExitAsync and
    /// OnListenFailureAsync compare against it so that late callbacks from an older run change
    /// nothing.
    /// </summary>
    private ISitlRun? _run;
    /// <summary>
    /// Base port of the last started run. StopAsync uses it to drop the owner's link, and
    /// OnListenFailureAsync adds the suggestion step to it.
    /// </summary>
    private int _runPort;
    /// <summary>
    /// Set by StopAsync and DisposeAsync. When it is true, ObserveExitAsync reports Stopped
    /// whatever the exit code.
    /// </summary>
    private bool _stopRequested;

    /// <summary>fc_sitl 출력에서 감지한, 열지 못한 포트 — 0이면 감지하지 않았다.</summary>
    private volatile int _listenFailurePort;

    /// <summary>MAVLink 포트가 연결을 받을 때까지 기다린다.</summary>
    internal Func<string, int, TimeSpan, Func<bool>, CancellationToken, Task<bool>> PortProbe { get; set; } = TcpPortProbe.WaitUntilAcceptingAsync;

    /// <summary>지금 실행 중인 fc_sitl에 SITL_GPS를 넘겼는지 — 실행 중 체크박스를 고쳐도 바뀌지 않는다.</summary>
    private bool _runUsesBuiltInGps;

    /// <summary>지금 붙어 있는 TCP 텍스트 콘솔.</summary>
    private TextConsoleClient? _consoleClient;

    /// <summary>
    /// OnUseBundledChanged may push this back at once when the requested mode is not available.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseWslBuild))]
    [NotifyPropertyChangedFor(nameof(ShowsModeChoice))]
    private bool _useBundled;

    /// <summary>
    /// Changing the distro re-evaluates the import, build and start commands, although none of
    /// their CanExecute checks reads it; the distro is validated inside each command instead.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(BuildCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private string? _selectedDistro;

    [ObservableProperty]
    private bool _hasNoDistros;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveFirmwareFolder))]
    [NotifyPropertyChangedFor(nameof(EffectiveGitRef))]
    [NotifyPropertyChangedFor(nameof(IsRefEditable))]
    private bool _useLocalHead;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveFirmwareFolder))]
    [NotifyPropertyChangedFor(nameof(UseArchiveImport))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private bool _useExistingFolder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(BuildCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _isImporting;

    [ObservableProperty]
    private bool _importFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(BuildCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _isBuilding;

    [ObservableProperty]
    private bool _buildSucceeded;

    [ObservableProperty]
    private bool _buildFailed;

    /// <summary>
    /// Each change re-evaluates all five run-derived properties and four commands.
    /// OnRunStateChanged also updates Rc, Gps and the pacing warning.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsRunActive))]
    [NotifyPropertyChangedFor(nameof(IsRunning))]
    [NotifyPropertyChangedFor(nameof(IsStarting))]
    [NotifyPropertyChangedFor(nameof(IsRunFailed))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(BuildCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    private SitlRunState _runState;

    /// <summary>
    /// Set only by OnListenFailureAsync. StartAsync and UseSuggestedPort clear it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuggestedPort))]
    [NotifyCanExecuteChangedFor(nameof(UseSuggestedPortCommand))]
    private int? _suggestedBasePort;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConsoleConnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConsoleDisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConsoleSendCommand))]
    private bool _isConsoleConnected;

    /// <summary>RC·GPS를 보내는데 SITL에 아무도 붙어 있지 않을 때의 경고 — 없으면 빈 문자열.</summary>
    [ObservableProperty]
    private string _pacingWarning = string.Empty;

    public ObservableCollection<string> Distros { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveFirmwareFolder))]
    private string _workFolder = "~/fenbetix-sitl";

    [ObservableProperty]
    private string _windowsClonePath = "D:\\work\\fpga\\tang_primer_fc";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveFirmwareFolder))]
    [NotifyPropertyChangedFor(nameof(EffectiveGitRef))]
    private string _gitRef = "origin/fw-layered";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveFirmwareFolder))]
    private string _existingFolder = string.Empty;

    [ObservableProperty]
    private string _importStatus = string.Empty;

    [ObservableProperty]
    private bool _bmp581 = true;

    [ObservableProperty]
    private bool _mmc5983 = true;

    [ObservableProperty]
    private string _buildStatus = string.Empty;

    /// <summary>
    /// Kept as text so that bad input can be shown. PortSummary, ReservedPortHint, StartAsync and
    /// ConsoleConnectAsync each parse it again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PortSummary))]
    [NotifyPropertyChangedFor(nameof(ReservedPortHint))]
    private string _basePort = SitlInputRules.DefaultBasePort.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    private string _duration = "0";

    [ObservableProperty]
    private bool _autoConnect = true;

    [ObservableProperty]
    private string _runStatus = "실행하지 않음";

    [ObservableProperty]
    private string _logText = string.Empty;

    [ObservableProperty]
    private string _consoleText = string.Empty;

    [ObservableProperty]
    private string _consoleInput = string.Empty;

    [ObservableProperty]
    private string _consoleStatus = "연결 안 됨";

    /// <summary>
    /// Flags and Values are built before Restore because Restore writes into them. The option
    /// handlers are attached only after Restore, and Rc and Gps are created only after it too.
    /// </summary>
    public SitlViewModel(MainViewModel owner, ISitlHost host)
    {
        Owner = owner;
        _host = host;
        // Writes the backing field directly, so neither OnUseBundledChanged nor Save runs before
        // Flags exists.
        _useBundled = host.BundledBuild is not null;

        Flags =
        [
            new("SITL_PHYSICS", "닫힌 루프 쿼드 물리"),
            new("SITL_GPS", "가상 GPS 10 Hz"),
            new("SITL_MAG_SPIN", "손으로 돌리는 나침반 보정"),
            new("SITL_PHYS_WEAK", string.Empty),
            new("SITL_PHYS_NOISE", string.Empty),
            new("SITL_PHYS_GYRO_BIAS", string.Empty),
            new("SITL_PHYS_KICK", string.Empty),
            new("SITL_PHYS_FAIL", string.Empty),
            new("SITL_NO_ACC_CAL", string.Empty),
            new("SITL_BUILTIN_RC", "내장 조종기(시동 스위치 꺼짐)"),
            new("SITL_BIND_ANY", "다른 PC에서 접속 허용(방화벽 창이 뜰 수 있음)"),
        ];
        Values =
        [
            new("SITL_PHYS_WIND", "바람", true, "n,e (m/s)"),
            new("SITL_MAG_OFS", "하드아이언", true, "x,y,z (gauss)"),
            new("SITL_TILT_DEG", string.Empty, true),
            new("SITL_BATT_MAH", string.Empty, true),
            new("SITL_BOOT_WOBBLE_S", string.Empty, true),
        ];

        // With no settings service, Restore receives null and returns at once, leaving the
        // defaults.
        Restore(owner.Settings?.Load().Sitl);
        foreach (var option in Flags.Concat(Values))
        {
            // One handler for every option. OnOptionChanged decides from the sender and property
            // name whether to save or to update GPS.
            option.PropertyChanged += OnOptionChanged;
        }
        Rc = new SitlRcViewModel(this);
        Gps = new SitlGpsViewModel(this);
        Gps.PropertyChanged += OnGpsPropertyChanged;

        owner.PropertyChanged += OnOwnerPropertyChanged;

        // Fire-and-forget. LoadDistrosAsync catches its listed host errors itself and marshals its
        // result to the UI thread.
        _ = LoadDistrosAsync();
    }

    /// <summary>주 창 — SITL 링크 연결·해제와 설정 저장에 쓴다.</summary>
    public MainViewModel Owner { get; }

    /// <summary>SITL 조종기(RC) 송신.</summary>
    public SitlRcViewModel Rc { get; }

    /// <summary>내장 GPS 송신.</summary>
    public SitlGpsViewModel Gps { get; }

    /// <summary>마지막으로 실행한 fc_sitl의 base 포트.</summary>
    internal int RunPort => _runPort;

    /// <summary>
    /// First throws if no option is named SITL_GPS. The constructor always adds one.
    /// </summary>
    private SitlOptionViewModel BuiltInGpsFlag => Flags.First(f => f.Name == "SITL_GPS");

    /// <summary>SITL이 자체 GPS를 쓰는가 — SITL_GPS 체크박스이거나, 실행 중인 fc_sitl에 SITL_GPS를 넘겼다.</summary>
    public bool UsesBuiltInGps => BuiltInGpsFlag.IsOn || (IsRunActive && _runUsesBuiltInGps);

    /// <summary>
    /// True when the host reports a bundled build. Restore, Save and StartAsync all require it
    /// before the bundled mode counts.
    /// </summary>
    public bool HasBundledSitl => _host.BundledBuild is not null;

    public string BundledSitlText => _host.BundledBuild is { } build
        ? $"설치본 SITL ({build})"
        : string.Empty;

    /// <summary>이 PC에서 WSL을 쓸 수 있는가(<see cref="ISitlHost.IsWslAvailable"/>).</summary>
    public bool IsWslAvailable => _host.IsWslAvailable;

    /// <summary>
    /// False whenever WSL is missing, even if the bundled mode is off.
    /// </summary>
    public bool UseWslBuild => !UseBundled && IsWslAvailable;

    /// <summary>
    /// The user only gets a choice when both sources exist. Otherwise OnUseBundledChanged keeps the
    /// mode fixed.
    /// </summary>
    public bool ShowsModeChoice => HasBundledSitl && IsWslAvailable;

    /// <summary>Windows 클론에서 가져와 쓰는가 — 기존 폴더를 쓰면 가져오기가 필요 없다.</summary>
    public bool UseArchiveImport => !UseExistingFolder;

    public bool IsRefEditable => !UseLocalHead;

    /// <summary>
    /// A local-head import always uses the literal ref HEAD. Otherwise the trimmed GitRef is used.
    /// </summary>
    public string EffectiveGitRef => UseLocalHead ? "HEAD" : GitRef.Trim();

    /// <summary>
    /// An existing folder is used as typed. Otherwise the path comes from the work folder and the
    /// effective ref, so editing either of them moves it.
    /// </summary>
    public string EffectiveFirmwareFolder => UseExistingFolder
        ? ExistingFolder.Trim()
        : SitlInputRules.ImportedFirmwareFolder(WorkFolder.Trim(), EffectiveGitRef);

    public IReadOnlyList<SitlOptionViewModel> Flags { get; }
    public IReadOnlyList<SitlOptionViewModel> Values { get; }

    public bool IsStarting => RunState == SitlRunState.Starting;
    public bool IsRunning => RunState == SitlRunState.Running;
    public bool IsRunFailed => RunState == SitlRunState.Failed;
    public bool IsRunActive => RunState is SitlRunState.Starting or SitlRunState.Running;

    public bool IsBusy => IsImporting || IsBuilding || IsRunActive;

    public bool HasSuggestedPort => SuggestedBasePort is not null;

    /// <summary>
    /// TryParseBasePort returns an error string, or null on success. For example, a base of 5760
    /// shows MAVLink 5760, console 5762, GPS 5763, RC 5764 and UART1 5765.
    /// </summary>
    public string PortSummary =>
        SitlInputRules.TryParseBasePort(BasePort, out var port) is not null
            ? "base 포트를 확인하세요."
            : $"MAVLink {port} · 콘솔 {port + 2} · GPS {port + 3} · RC {port + 4} · UART1 {port + 5}";

    /// <summary>
    /// Null both for an unparseable port and whenever SitlInputRules has no hint for the range.
    /// </summary>
    public string? ReservedPortHint =>
        SitlInputRules.TryParseBasePort(BasePort, out var port) is not null
            ? null
            : SitlInputRules.ReservedRangeHint(port);

    public int LogLineCount => _log.Count;
    public int ConsoleLineCount => _console.Count;

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Whether the owner holds a link changes whether the pacing warning applies.
        if (e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsReconnecting))
        {
            RefreshPacingWarning();
        }
    }

    /// <summary>내장 GPS를 보내는 동안에는 SITL_GPS 옵션을 켤 수 없다.</summary>
    private void OnGpsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SitlGpsViewModel.IsSendEnabled))
        {
            // Disables the SITL_GPS option while the GPS view model sends. BuildEnvironment then
            // skips that option, so it is not passed to fc_sitl.
            BuiltInGpsFlag.IsEnabled = !Gps.IsSendEnabled;
        }
    }

    /// <summary>
    /// Import is offered only when sources come from the Windows clone, nothing is running or
    /// building, and the object is not disposed.
    /// </summary>
    private bool CanImport => UseArchiveImport && !IsBusy && !_disposed;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync(CancellationToken cancellationToken)
    {
        // Read once, so that the checks, the target folder and the request all use the same ref
        // even if the UI changes during the await.
        var branch = EffectiveGitRef;
        // The ?? chain reports only the first problem, checking the distro, the clone path, the
        // ref, then the work folder.
        var problem = SitlInputRules.CheckDistro(SelectedDistro)
            ?? (string.IsNullOrWhiteSpace(WindowsClonePath) ? "Windows 클론 경로를 입력하세요." : null)
            ?? SitlInputRules.CheckGitRef(branch)
            ?? SitlInputRules.CheckWslPath(WorkFolder.Trim(), "작업 폴더");
        if (problem is not null)
        {
            ImportFailed = true;
            ImportStatus = problem;
            return;
        }

        // Import target derived from the work folder and the ref. The log and status show its
        // firmware subfolder.
        var folder = SitlInputRules.ImportFolder(WorkFolder.Trim(), branch);
        IsImporting = true;
        ImportFailed = false;
        ImportStatus = "가져오는 중…";
        AppendLog($"[fenbetix] 가져오기: {WindowsClonePath.Trim()} @ {branch} → {SelectedDistro}:{folder}/firmware");
        try
        {
            var result = await _host.ImportAsync(
                new SitlImportRequest(SelectedDistro, WindowsClonePath.Trim(), branch, folder),
                OnStepOutput,
                Link(cancellationToken));

            // Any completed import, successful or not, clears BuildSucceeded so an earlier build
            // is no longer shown as done.
            ImportFailed = !result.Succeeded;
            ImportStatus = result.Succeeded ? $"가져옴: {folder}/firmware" : (result.Error ?? $"가져오기 실패(종료 코드 {result.ExitCode}).");
            BuildSucceeded = false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves ImportFailed false, since it was reset before the import
            // started.
            ImportStatus = "취소함";
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            ImportFailed = true;
            ImportStatus = $"가져오기 실패: {e.Message}";
        }
        finally
        {
            IsImporting = false;
        }
    }

    private bool CanBuild => !IsBusy && !_disposed;

    [RelayCommand(CanExecute = nameof(CanBuild))]
    private async Task BuildAsync(CancellationToken cancellationToken)
    {
        // Build validates only the distro and the effective folder; the import state is not
        // checked.
        var folder = EffectiveFirmwareFolder;
        var problem = SitlInputRules.CheckDistro(SelectedDistro)
            ?? SitlInputRules.CheckWslPath(folder, "firmware 폴더");
        if (problem is not null)
        {
            BuildFailed = true;
            BuildSucceeded = false;
            BuildStatus = problem;
            return;
        }

        IsBuilding = true;
        BuildFailed = false;
        BuildSucceeded = false;
        // Built from the two sensor switches. It is used only in the log and status text, while
        // the request carries the switches themselves.
        var defs = SitlScripts.SitlDefs(Bmp581, Mmc5983);
        BuildStatus = "빌드 중…";
        AppendLog($"[fenbetix] 빌드: {SelectedDistro}:{folder} SITL_DEFS=\"{defs}\"");
        try
        {
            var result = await _host.BuildAsync(
                new SitlBuildRequest(SelectedDistro, folder, Bmp581, Mmc5983),
                OnStepOutput,
                Link(cancellationToken));

            BuildSucceeded = result.Succeeded;
            BuildFailed = !result.Succeeded;
            // An empty defs string gets its own wording. A failure prefers the host's error text
            // and falls back to a message built from the exit code.
            BuildStatus = result.Succeeded
                ? $"빌드 완료 — {folder}/sitl/fc_sitl" + (defs.Length == 0 ? " (기압계·지자기 없음)" : $" ({defs})")
                : (result.Error ?? SitlOutput.BuildFailure(result.ExitCode));
        }
        catch (OperationCanceledException)
        {
            BuildStatus = "취소함";
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            BuildFailed = true;
            BuildStatus = $"빌드 실패: {e.Message}";
        }
        finally
        {
            IsBuilding = false;
        }
    }

    private bool CanStart => !IsBusy && !_disposed;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync(CancellationToken cancellationToken)
    {
        // The bundled mode takes effect only when a bundle exists, even if UseBundled was left on.
        var bundled = UseBundled && HasBundledSitl;
        var folder = EffectiveFirmwareFolder;
        var basePortError = SitlInputRules.TryParseBasePort(BasePort, out var basePort);
        var durationError = SitlInputRules.TryParseDuration(Duration, out var duration);
        // The distro and folder checks are skipped for the bundled run. Port and duration errors
        // are still reported, in that order.
        var problem = (bundled ? null : SitlInputRules.CheckDistro(SelectedDistro) ?? SitlInputRules.CheckWslPath(folder, "firmware 폴더"))
            ?? basePortError
            ?? durationError;

        // Each pair is checked with CheckEnvironment, and the first non-null message is taken,
        // only if no earlier problem was found.
        var environment = BuildEnvironment();
        problem ??= environment.Select(e => SitlInputRules.CheckEnvironment(e.Key, e.Value)).FirstOrDefault(e => e is not null);
        if (problem is not null)
        {
            RunState = SitlRunState.Failed;
            RunStatus = problem;
            return;
        }

        // Clears the previous run's suggestion and listen failure before launching, so OnRunOutput
        // can record a new one.
        SuggestedBasePort = null;
        _listenFailurePort = 0;
        // Snapshot taken at start. UsesBuiltInGps keeps reporting it while the run is active, even
        // if the checkbox changes later.
        _runUsesBuiltInGps = environment.Any(e => e.Key == "SITL_GPS");

        _stopRequested = false;
        // _runPort is set before the launch awaits, so StopAsync and OnListenFailureAsync see this
        // run's port.
        _runPort = basePort;
        RunState = SitlRunState.Starting;
        RunStatus = "시작 중…";
        var command = environment.Count == 0 ? "(없음)" : string.Join(' ', environment.Select(e => $"{e.Key}={e.Value}"));
        AppendLog(bundled
            ? $"[fenbetix] 실행: {BundledSitlText} fc_sitl.exe {duration} {basePort} — 환경 {command}"
            : $"[fenbetix] 실행: {SelectedDistro}:{folder}/sitl/fc_sitl {duration} {basePort} — 환경 {command}");

        ISitlRun run;
        try
        {
            // Both host calls take OnRunOutput, which checks for a listen failure before logging
            // each line.
            run = bundled
                ? await _host.StartBundledAsync(
                    new SitlBundledRunRequest(basePort, duration, environment),
                    OnRunOutput,
                    Link(cancellationToken))
                : await _host.StartAsync(
                    new SitlRunRequest(SelectedDistro, folder, basePort, duration, environment),
                    OnRunOutput,
                    Link(cancellationToken));
        }
        catch (Exception e) when (e is System.IO.IOException or System.ComponentModel.Win32Exception or ArgumentException or OperationCanceledException or InvalidOperationException)
        {
            RunState = SitlRunState.Failed;
            RunStatus = $"실행하지 못했습니다: {e.Message}";
            return;
        }

        // _run is set before ObserveExitAsync starts, so its reference check matches this run.
        _run = run;
        _ = ObserveExitAsync(run, basePort);

        if (!AutoConnect)
        {
            // The run may already have exited or failed while the launch was awaited. Then its
            // state is left alone.
            if (ReferenceEquals(_run, run) && RunState == SitlRunState.Starting)
            {
                RunState = SitlRunState.Running;
                RunStatus = $"실행 중 — MAVLink {LocalHost}:{basePort}";
            }
            return;
        }

        RunStatus = $"MAVLink 포트 {basePort}가 열리기를 기다리는 중…";
        bool reachable;
        try
        {
            // The predicate ends the wait early once the process completes or a listen failure is
            // seen. The probe then returns without reaching the port.
            reachable = await PortProbe(LocalHost, basePort, AutoConnectTimeout, () => run.Completion.IsCompleted || _listenFailurePort != 0, Link(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns with RunState unchanged. ObserveExitAsync or StopAsync settle
            // it later.
            return;
        }

        // 기다리는 동안 사용자가 정지했거나 실행이 끝났다 — 자동 연결하지 않는다.
        if (!ReferenceEquals(_run, run) || RunState != SitlRunState.Starting)
        {
            return;
        }

        // The run counts as Running even when the port never opened; only auto-connect is skipped.
        RunState = SitlRunState.Running;
        if (!reachable)
        {
            RunStatus = $"실행 중 — {AutoConnectTimeout.TotalSeconds:0}초 안에 MAVLink 포트 {basePort}가 열리지 않아 자동 연결하지 않았습니다.";
            return;
        }

        // ConnectToSitlAsync returns null on success, or a message explaining why it could not
        // connect.
        var connectProblem = await Owner.ConnectToSitlAsync(LocalHost, basePort);
        RunStatus = connectProblem is null
            ? $"실행 중 — {LocalHost}:{basePort}에 연결함"
            : $"실행 중 — 자동 연결하지 못했습니다: {connectProblem}";
    }

    /// <summary>
    /// Stop is offered in both Starting and Running.
    /// </summary>
    private bool CanStop => IsRunActive;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
    {
        var run = _run;
        if (run is null)
        {
            return;
        }

        // Set before stopping, so ObserveExitAsync reports Stopped even if the process exits with
        // a non-zero code. The console and the owner link are dropped before the process is
        // stopped.
        _stopRequested = true;
        RunStatus = "정지 중…";
        await DisconnectConsoleAsync();
        await Owner.DisconnectFromSitlAsync(LocalHost, _runPort);
        try
        {
            // CancellationToken.None means the stop itself cannot be cancelled.
            await run.StopAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A stop error is only logged. RunState changes only when ObserveExitAsync sees the
            // run complete.
            AppendLog($"[fenbetix] 정지 중 오류: {e.Message}");
        }
    }

    [RelayCommand(CanExecute = nameof(HasSuggestedPort))]
    private void UseSuggestedPort()
    {
        if (SuggestedBasePort is { } port)
        {
            // Accepting the suggestion rewrites BasePort, which is persisted, and hides the
            // suggestion.
            BasePort = port.ToString(CultureInfo.InvariantCulture);
            SuggestedBasePort = null;
        }
    }

    [RelayCommand]
    private void ClearLog()
    {
        // Only the visible log is cleared. Lines still in _pendingLog appear on the next flush.
        _log.Clear();
        LogText = string.Empty;
        OnPropertyChanged(nameof(LogLineCount));
    }

    /// <summary>
    /// Awaits the run's completion, then updates state on the UI thread. Any exception from
    /// Completion is recorded as exit code -1.
    /// </summary>
    private async Task ObserveExitAsync(ISitlRun run, int port)
    {
        int code;
        try
        {
            code = await run.Completion;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            code = -1;
        }

        await OnUiAsync(async () =>
        {
            // A run that is no longer current has already been replaced or handled, so its exit
            // changes nothing.
            if (!ReferenceEquals(_run, run))
            {
                return;
            }
            // The run is released and disposed before any state change. After DisposeAsync, only
            // the exit log line is written.
            _run = null;
            await run.DisposeAsync();

            AppendLog($"[fenbetix] fc_sitl 끝남(종료 코드 {code})");
            if (_disposed)
            {
                return;
            }

            await DisconnectConsoleAsync();
            await Owner.DisconnectFromSitlAsync(LocalHost, port);

            // OnListenFailureAsync already set Failed and the status text, so the status is not
            // overwritten.
            if (_listenFailurePort != 0)
            {
                // 포트를 열지 못해 끝난 경우 — 종료 코드가 아니라 출력으로 판단한다.
                RunState = SitlRunState.Failed;
                return;
            }

            // For example, exit code 0 without a stop request gives Stopped, code 3 gives Failed,
            // and any code after StopAsync gives Stopped.
            RunState = _stopRequested || code == 0 ? SitlRunState.Stopped : SitlRunState.Failed;
            RunStatus = _stopRequested
                ? "정지함"
                : $"fc_sitl이 끝났습니다(종료 코드 {code}). 다시 시작하지 않습니다.";
        });
    }

    /// <summary>
    /// Options that are disabled, or whose EnvironmentValue is null, contribute nothing. The list
    /// keeps Flags order, then Values.
    /// </summary>
    private List<KeyValuePair<string, string>> BuildEnvironment() =>
        Flags.Concat(Values)
            .Where(o => o.IsEnabled && o.EnvironmentValue is not null)
            .Select(o => new KeyValuePair<string, string>(o.Name, o.EnvironmentValue!))
            .ToList();

    /// <summary>
    /// Connect is offered whether or not a run is active.
    /// </summary>
    private bool CanConsoleConnect => !IsConsoleConnected && !_disposed;

    [RelayCommand(CanExecute = nameof(CanConsoleConnect))]
    private async Task ConsoleConnectAsync(CancellationToken cancellationToken)
    {
        // Uses the BasePort text as it is now, not _runPort.
        if (SitlInputRules.TryParseBasePort(BasePort, out var basePort) is { } portError)
        {
            ConsoleStatus = portError;
            return;
        }
        // With the default offset, this is the console port that PortSummary shows as base+2.
        var endpoint = basePort + SitlInputRules.ConsoleOffset;
        ConsoleStatus = $"{LocalHost}:{endpoint}에 연결 중…";
        try
        {
            var link = await TcpLink.ConnectAsync(LocalHost, endpoint, Link(cancellationToken));
            var client = new TextConsoleClient(link);
            client.TextReceived += OnConsoleText;
            // Closed may fire on another thread. The handler runs on the UI thread and acts only
            // if this client is still current.
            client.Closed += reason => OnUiAsync(async () =>
            {
                if (ReferenceEquals(_consoleClient, client))
                {
                    await DisconnectConsoleAsync();
                    ConsoleStatus = reason ?? "연결 끊김";
                }
            });
            // The client is stored before Start, so a Closed event raised right away still matches
            // _consoleClient.
            _consoleClient = client;
            client.Start();
            IsConsoleConnected = true;
            ConsoleStatus = $"연결됨 — {client.Description}";
        }
        catch (LinkOpenException e)
        {
            // A failed TCP connect only updates the status. IsConsoleConnected stays false.
            ConsoleStatus = e.Message;
        }
        catch (OperationCanceledException)
        {
            ConsoleStatus = "연결 안 됨";
        }
    }

    [RelayCommand(CanExecute = nameof(IsConsoleConnected))]
    private async Task ConsoleDisconnectAsync()
    {
        await DisconnectConsoleAsync();
        ConsoleStatus = "연결 안 됨";
    }

    [RelayCommand(CanExecute = nameof(IsConsoleConnected))]
    private async Task ConsoleSendAsync()
    {
        var client = _consoleClient;
        if (client is null)
        {
            return;
        }
        // The input is cleared before sending, so a failed send does not bring the text back.
        var line = ConsoleInput;
        ConsoleInput = string.Empty;
        try
        {
            // Uses only the lifetime token, so only disposal cancels the send.
            await client.SendLineAsync(line, _lifetime.Token);
        }
        catch (Exception e) when (e is System.IO.IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Any send error disconnects the console, and the status then shows why.
            await DisconnectConsoleAsync();
            ConsoleStatus = $"보내지 못했습니다: {e.Message}";
        }
    }

    [RelayCommand]
    private void ClearConsole()
    {
        _console.Clear();
        ConsoleText = string.Empty;
        OnPropertyChanged(nameof(ConsoleLineCount));
    }

    /// <summary>
    /// Clears _consoleClient first, so the client's Closed handler finds it is no longer current.
    /// With no client, it only sets IsConsoleConnected false.
    /// </summary>
    private async Task DisconnectConsoleAsync()
    {
        var client = _consoleClient;
        _consoleClient = null;
        IsConsoleConnected = false;
        if (client is not null)
        {
            // Unsubscribed before disposing, so late text from the closing client is not queued.
            client.TextReceived -= OnConsoleText;
            await client.DisposeAsync();
            ConsoleStatus = "연결 안 됨";
        }
    }

    /// <remarks>워커 스레드에서 호출된다. 청크를 큐에 넣고 플러시는 UI 스레드에 한 번만 예약한다.</remarks>
    private void OnConsoleText(string text)
    {
        _pendingConsole.Enqueue(text);
        // Only the caller that moves the flag from 0 to 1 posts a flush. Later chunks join the
        // queue that flush will drain.
        if (Interlocked.Exchange(ref _consoleFlushScheduled, 1) == 0)
        {
            Dispatcher.UIThread.Post(FlushConsole);
        }
    }

    /// <summary>UI 스레드에서 대기 중인 텍스트 청크를 모두 비우고 CappedTextLog에 넣는다. FIFO 순서를 보장한다.</summary>
    private void FlushConsole()
    {
        // The flag is reset before draining. A chunk enqueued during the drain then posts a new
        // flush instead of staying queued with no flush pending.
        Volatile.Write(ref _consoleFlushScheduled, 0);
        while (_pendingConsole.TryDequeue(out var chunk))
        {
            _console.AppendChunk(chunk);
        }
        // The view text is replaced once per flush, not once per chunk.
        ConsoleText = _console.ToString();
        OnPropertyChanged(nameof(ConsoleLineCount));
    }

    /// <remarks>어느 스레드에서든 호출된다. 줄을 큐에 넣고 플러시는 UI 스레드에 한 번만 예약한다.</remarks>
    internal void AppendLog(string line)
    {
        _pendingLog.Enqueue(line);
        // Same single-post scheme as the console, using _logFlushScheduled.
        if (Interlocked.Exchange(ref _logFlushScheduled, 1) == 0)
        {
            Dispatcher.UIThread.Post(FlushLog);
        }
    }

    /// <summary>UI 스레드에서 큐를 비우며 <see cref="CappedTextLog.AppendLine"/>로 한도를 보장한다.</summary>
    private void FlushLog()
    {
        // Reset first for the same reason as in FlushConsole.
        Volatile.Write(ref _logFlushScheduled, 0);

        while (_pendingLog.TryDequeue(out var line))
        {
            _log.AppendLine(line);
        }

        // The text is rebuilt from the capped log, so it never holds more than MaxLogLines lines.
        LogText = _log.ToString();
        OnPropertyChanged(nameof(LogLineCount));
    }

    private void OnStepOutput(string line)
    {
        // SitlOutput.Describe returns null for lines that should not be shown. Such lines are
        // dropped.
        if (SitlOutput.Describe(line) is { } message)
        {
            AppendLog(message);
        }
    }

    /// <summary>fc_sitl 출력 — 포트를 열지 못했다는 줄은 첫 번째만 처리하고, 모든 줄을 로그에 넘긴다.</summary>
    private void OnRunOutput(string line)
    {
        // CompareExchange records a port only while _listenFailurePort is still 0. Every later
        // failure line during the same run is ignored.
        if (SitlOutput.TryParseListenFailure(line) is { } failedPort
            && Interlocked.CompareExchange(ref _listenFailurePort, failedPort, 0) == 0)
        {
            // Handled on the UI thread without awaiting, so the output reader is not held up.
            _ = OnUiAsync(() => OnListenFailureAsync(failedPort));
        }

        // A failure line is still passed on to logging like any other line.
        OnStepOutput(line);
    }

    /// <summary>실행한 base 포트에 10을 더한 값을 제시하고 fc_sitl을 멈춘다.</summary>
    private async Task OnListenFailureAsync(int failedPort)
    {
        // If the run already ended, there is nothing to stop and no suggestion is made.
        var run = _run;
        if (run is null)
        {
            return;
        }

        // The suggestion is always relative to the run's own base port, not to the failed port. A
        // sum above MaxBasePort gives no suggestion.
        var suggested = _runPort + SitlInputRules.SuggestedPortStep;
        SuggestedBasePort = suggested <= SitlInputRules.MaxBasePort ? suggested : null;
        // Set to Failed before stopping. ObserveExitAsync then sees _listenFailurePort and keeps
        // Failed.
        RunState = SitlRunState.Failed;
        RunStatus = $"포트 {failedPort}를 열 수 없습니다 — 다른 SITL이 쓰고 있을 수 있습니다."
            + (SuggestedBasePort is { } p ? $" base {p}를 써 보세요." : string.Empty);
        AppendLog($"[fenbetix] {RunStatus} fc_sitl을 멈춥니다.");

        try
        {
            // The stop is not cancellable. Errors are only logged, as in StopAsync.
            await run.StopAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            AppendLog($"[fenbetix] 정지 중 오류: {e.Message}");
        }
    }

    /// <summary>
    /// Host errors and cancellation give an empty list, so HasNoDistros becomes true instead of an
    /// error being shown.
    /// </summary>
    private async Task LoadDistrosAsync()
    {
        IReadOnlyList<string> distros;
        try
        {
            distros = await _host.ListDistrosAsync(_lifetime.Token);
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            distros = [];
        }

        await OnUiAsync(() =>
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            // Keeps the earlier choice, which may come from Restore, if it is still listed.
            // Otherwise the first distro is chosen, or null when the list is empty.
            var previous = SelectedDistro;
            Distros.Clear();
            foreach (var distro in distros)
            {
                Distros.Add(distro);
            }
            HasNoDistros = Distros.Count == 0;

            // 목록을 다시 채우며 고른 배포판은 저장하지 않는다.
            _restoring = true;
            try
            {
                SelectedDistro = previous is not null && Distros.Contains(previous) ? previous : Distros.FirstOrDefault();
            }
            finally
            {
                _restoring = false;
            }
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Each null setting keeps the current default. SelectedDistro is the exception: it is taken as
    /// stored, even if null.
    /// </summary>
    private void Restore(SitlSettings? saved)
    {
        if (saved is null)
        {
            return;
        }

        _restoring = true;
        try
        {
            SelectedDistro = saved.Distro;
            WorkFolder = saved.WorkFolder ?? WorkFolder;
            WindowsClonePath = saved.WindowsClonePath ?? WindowsClonePath;
            GitRef = saved.GitRef ?? GitRef;
            UseLocalHead = saved.UseLocalHead ?? UseLocalHead;
            UseExistingFolder = saved.UseExistingFolder ?? UseExistingFolder;
            ExistingFolder = saved.ExistingFolder ?? ExistingFolder;
            Bmp581 = saved.Bmp581 ?? Bmp581;
            Mmc5983 = saved.Mmc5983 ?? Mmc5983;
            BasePort = saved.BasePort ?? BasePort;
            Duration = saved.Duration ?? Duration;
            AutoConnect = saved.AutoConnect ?? AutoConnect;
            // Missing saved data defaults to the bundled mode, but only when a bundle exists.
            UseBundled = HasBundledSitl && (saved.UseBundled ?? true);

            // When a flag list is stored, it decides every flag: a flag is on only if its name is
            // listed. With no list, the defaults stay.
            if (saved.Flags is { } flags)
            {
                foreach (var option in Flags)
                {
                    option.IsOn = flags.Contains(option.Name);
                }
            }
            if (saved.Values is { } values)
            {
                foreach (var option in Values)
                {
                    // Values missing from the saved map are cleared to empty rather than kept.
                    option.Value = values.TryGetValue(option.Name, out var value) ? value : string.Empty;
                }
            }
        }
        finally
        {
            _restoring = false;
        }
    }

    private void Save()
    {
        // Skipped while restoring, and when there is no settings service.
        if (_restoring || Owner.Settings is not { } settings)
        {
            return;
        }
        // UseBundled is stored as null when there is no bundle. Only values that are not blank are
        // stored.
        SitlSettings value = new()
        {
            Distro = SelectedDistro,
            WorkFolder = WorkFolder,
            WindowsClonePath = WindowsClonePath,
            GitRef = GitRef,
            UseLocalHead = UseLocalHead,
            UseExistingFolder = UseExistingFolder,
            ExistingFolder = ExistingFolder,
            Bmp581 = Bmp581,
            Mmc5983 = Mmc5983,
            BasePort = BasePort,
            Duration = Duration,
            AutoConnect = AutoConnect,
            UseBundled = HasBundledSitl ? UseBundled : null,
            Flags = Flags.Where(f => f.IsOn).Select(f => f.Name).ToList(),
            Values = Values.Where(v => !string.IsNullOrWhiteSpace(v.Value)).ToDictionary(v => v.Name, v => v.Value),
        };
        // The whole SITL section is replaced in one update, so the stored copy always reflects
        // every field at once.
        settings.Update(s => s with { Sitl = value });
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base notification is raised first, so bindings update before the save.
        base.OnPropertyChanged(e);
        if (e.PropertyName is { } name && PersistedProperties.Contains(name))
        {
            Save();
        }
    }

    /// <summary>
    /// Setting UseBundled here calls this handler again with the forced value, which then matches
    /// neither branch. For example, turning it on with no bundle sets it back to false once.
    /// </summary>
    partial void OnUseBundledChanged(bool value)
    {
        // 설치본이 없으면 켤 수 없다.
        if (!HasBundledSitl && value)
        {
            UseBundled = false;
        }
        // WSL이 없으면 설치본만 쓸 수 있다.
        else if (!IsWslAvailable && !value && HasBundledSitl)
        {
            UseBundled = true;
        }
    }

    partial void OnRunStateChanged(SitlRunState value)
    {
        // Rc and Gps are told about every run-state change. Their tasks are not awaited.
        Rc.UpdateAsync();
        Gps.UpdateAsync();
        RefreshPacingWarning();
    }

    partial void OnIsConsoleConnectedChanged(bool value) => RefreshPacingWarning();

    /// <summary>
    /// Shows a warning only while RC or GPS is sending during an active run with no MAVLink link,
    /// reconnect or console attached.
    /// </summary>
    internal void RefreshPacingWarning()
    {
        var sending = Rc.IsSendEnabled || Gps.IsSendEnabled;
        var claimed = Owner.IsConnected || Owner.IsReconnecting || IsConsoleConnected;
        PacingWarning = sending && IsRunActive && !claimed
            ? "SITL은 MAVLink(base+0)나 콘솔(base+2)에 누가 붙어 있을 때만 실시간으로 돕니다. 실행 후 자동 연결을 켜거나 연결하세요."
            : string.Empty;
    }

    /// <summary>
    /// Only the SITL_GPS flag's IsOn affects UsesBuiltInGps and Gps. Changes to IsOn or Value of
    /// any option are saved.
    /// </summary>
    private void OnOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ReferenceEquals(sender, BuiltInGpsFlag) && e.PropertyName == nameof(SitlOptionViewModel.IsOn))
        {
            OnPropertyChanged(nameof(UsesBuiltInGps));
            Gps.UpdateAsync();
        }

        if (e.PropertyName is nameof(SitlOptionViewModel.IsOn) or nameof(SitlOptionViewModel.Value))
        {
            Save();
        }
    }

    /// <summary>
    /// A token that cannot be cancelled is replaced by the lifetime token. Otherwise both are
    /// linked, so either one cancels.
    /// </summary>
    private CancellationToken Link(CancellationToken token) =>
        token.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token).Token
            : _lifetime.Token;

    /// <summary>
    /// Runs inline when already on the UI thread, so a caller on that thread sees the work finish
    /// before it continues.
    /// </summary>
    private static Task OnUiAsync(Func<Task> action) =>
        Dispatcher.UIThread.CheckAccess()
            ? action()
            : Dispatcher.UIThread.InvokeAsync(action);

    /// <summary>
    /// A second call returns at once. Order: unhook handlers, dispose Rc and Gps, drop the console,
    /// stop and dispose the run, then cancel the lifetime.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Marks any exit from here on as requested. ObserveExitAsync also stops after logging once
        // _disposed is set.
        _stopRequested = true;

        foreach (var option in Flags.Concat(Values))
        {
            option.PropertyChanged -= OnOptionChanged;
        }
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
        Gps.PropertyChanged -= OnGpsPropertyChanged;

        // Rc and Gps are disposed before the run stops.
        await Rc.DisposeAsync();
        await Gps.DisposeAsync();
        await DisconnectConsoleAsync();

        var run = _run;
        if (run is not null)
        {
            try
            {
                // Stop errors are swallowed here so that disposal still continues.
                await run.StopAsync(CancellationToken.None);
            }
            catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // 앱이 닫히며 정리하는 경로 — 실패해도 진행한다.
            }
            // The run is disposed even when stopping failed, and _run is cleared after that.
            await run.DisposeAsync();
            _run = null;
        }

        // 대기 중인 모든 작업을 취소한다.
        await _lifetime.CancelAsync();
    }
}
