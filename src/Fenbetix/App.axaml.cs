/*
 * Starts the Avalonia application from dependencies that the host supplies through Configure
 * before the run loop begins. Once the framework is ready, it merges one density resource
 * dictionary and builds MainViewModel from those dependencies, default settings and the embedded
 * parameter metadata. It then attaches either a desktop MainWindow or a single-view MainView. On
 * desktop, three local flags shared by the event closures gate closing: a firmware-upload guard
 * first, then an unsaved-changes confirmation, then a time-bounded disposal followed by a second
 * Close. Last, it starts an update check without awaiting it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Fenbetix.ViewModels;
using Fenbetix.Views;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Updates;
using Fenbetix.Abstractions.Sitl;
using Fenbetix.Core.Settings;

namespace Fenbetix
{
    public class App : global::Avalonia.Application
    {
        private ILinkFactory? _linkFactory;
        private IAppUpdater? _updater;
        private ISitlHost? _sitlHost;
        private Action<Avalonia.Controls.Window, IClassicDesktopStyleApplicationLifetime>? _attachMainWindow;
        private Fenbetix.DensityProfile _density;
        private TimeSpan? _telemetryRefreshInterval;
        private Fenbetix.Abstractions.Device.IDeviceStatusSource? _deviceStatus;
        private MainViewModel? _viewModel;

        /// <summary>
        /// This caps how long the Closing handler waits for view-model disposal; after 3 s the
        /// window closes anyway.
        /// </summary>
        private static readonly TimeSpan ShutdownCleanupTimeout = TimeSpan.FromSeconds(3);

        // head는 Application.Run 전에 다리(링크 팩토리+업데이터)를 주입한다.
        public void Configure(ILinkFactory linkFactory,
            Fenbetix.DensityProfile density,
            IAppUpdater? updater = null,
            Action<Avalonia.Controls.Window, IClassicDesktopStyleApplicationLifetime>? attachMainWindow = null,
            ISitlHost? sitlHost = null,
            TimeSpan? telemetryRefreshInterval = null,
            Fenbetix.Abstractions.Device.IDeviceStatusSource? deviceStatus = null)
        {
            _deviceStatus = deviceStatus;
            _linkFactory = linkFactory;
            _telemetryRefreshInterval = telemetryRefreshInterval;
            _sitlHost = sitlHost;
            _density = density;
            _updater = updater;
            _attachMainWindow = attachMainWindow;
        }

        public override void Initialize()
        {
            Fenbetix.Services.StartupTrace.Mark("App.Initialize");
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            Fenbetix.Services.StartupTrace.Mark("FrameworkInitialized");
            ApplyDensityProfile(_density);
            // Configure must have run before this point, otherwise startup stops here with an
            // exception.
            var linkFactory = _linkFactory ?? throw new InvalidOperationException("Configure를 먼저 호출해야 합니다. head의 진입점을 확인하세요.");
            var settings = AppSettingsStore.CreateDefault();
            _viewModel = new MainViewModel(
                linkFactory,
                Core.FpgaFc.ParameterMetadataTable.LoadEmbedded(),
                _updater,
                settings,
                _sitlHost);
            // The interval is overridden only when the host supplied one; otherwise MainViewModel
            // keeps its own default.
            if (_telemetryRefreshInterval is { } interval) _viewModel.TelemetryRefreshInterval = interval;
            _viewModel.DeviceStatusSource = _deviceStatus;
            Fenbetix.Services.StartupTrace.Mark("MainViewModel");

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var window = new MainWindow { DataContext = _viewModel };
                Fenbetix.Services.StartupTrace.Mark("MainWindow");
                if (Fenbetix.Services.StartupTrace.IsEnabled)
                {
                    window.Opened += (_, _) =>
                    {
                        Fenbetix.Services.StartupTrace.Mark("Opened");
                        window.RequestAnimationFrame(_ => Fenbetix.Services.StartupTrace.Mark("FirstFrame"));
                    };
                }
                Fenbetix.Views.WindowPlacementTracker.Attach(window, settings);
                desktop.MainWindow = window;

                // 파일 대화상자 서비스 주입 (창이 떠 있을 때만 사용됨)
                _viewModel.FileDialogs = new Services.AvaloniaFileDialogs(() => window);
                // 호스트(head) 훅: 부팅 화면을 숨기는 등 창 생성 직후 작업.
                _attachMainWindow?.Invoke(window, desktop);
                // These flags are captured once per window and shared by the CloseConfirmed and
                // Closing handlers across repeated Close calls.
                bool cleanupStarted = false;
                bool cleanupDone = false;
                bool unsavedCloseAccepted = false;

                // Setting the flag before Close lets the re-entered Closing handler skip the
                // confirmation and go straight to cleanup.
                _viewModel.CloseConfirmed += () =>
                {
                    unsavedCloseAccepted = true;
                    window.Close();
                };
                window.Closing += async (_, e) =>
                {
                    if (_viewModel is not { } viewModel)
                        return;

                    // This block runs ahead of every other check, so no close reason, OS shutdown
                    // included, gets past an active firmware upload.
                    if (viewModel.IsFirmwareUploading)
                    {
                        e.Cancel = true;
                        viewModel.AlertText = "펌웨어 업로드 중에는 닫을 수 없습니다. 끝날 때까지 기다리세요.";
                        return;
                    }

                    // Confirmation is asked only on the first pass and never during OS shutdown. A
                    // true result means the view model is handling the question itself, so this
                    // close is abandoned until CloseConfirmed fires.
                    if (!cleanupStarted &&
                        !unsavedCloseAccepted &&
                        e.CloseReason != WindowCloseReason.OSShutdown &&
                        viewModel.RequestCloseConfirmation())
                    {
                        e.Cancel = true;
                        return;
                    }

                    if (cleanupDone)
                        return;

                    // The handler is async and Avalonia does not await it, so this close must be
                    // cancelled before the first await. Trace: the first Close is cancelled and
                    // disposal starts, further Close calls during disposal stop at the next check,
                    // and the Close in finally passes through the cleanupDone check.
                    e.Cancel = true;
                    if (cleanupStarted)
                        return;

                    cleanupStarted = true;
                    try
                    {
                        // WaitAsync throws TimeoutException once the limit passes. The empty catch
                        // swallows that and disposal errors alike, so the window still closes.
                        await viewModel.DisposeAsync().AsTask().WaitAsync(ShutdownCleanupTimeout);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        cleanupDone = true;
                        window.Close();
                    }
                };

                // 정상적인 데스크톱 종료(MainWindow 닫힘 또는 데스크톱 셧다운 요청)에서
                // 링크 스레드를 정리한다.
                desktop.ShutdownRequested += async (_, _) =>
                {
                    // This disposal is awaited without the timeout used in the Closing handler.
                    if (_viewModel is { } viewModel) await viewModel.DisposeAsync();
                };

                // 업데이트 설치는 종료 정리가 링크를 한참 기다릴 수 있으니
                // (demux가 살아있는 SITL) 지연하지 않는다. Dispose는 완료를
                // 기다리되 상한이 있으니 종료가 끝없이 막히지도 않는다.
                desktop.Exit += (_, _) => _viewModel?.ScheduleUpdateOnExit();
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
            {
                // This branch registers no close or shutdown handling; only the view and file
                // dialogs are wired.
                var view = new MainView { DataContext = _viewModel };
                singleView.MainView = view;

                // 파일 대화상자 서비스 주입 (TopLevel은 Visual 트리에서 해석)
                _viewModel.FileDialogs = new Services.AvaloniaFileDialogs(() => TopLevel.GetTopLevel(view));
            }

            // The update check starts after base initialization, and its task is discarded, so
            // failures never reach this method.
            base.OnFrameworkInitializationCompleted();

            // 네트워크 I/O는 백그라운드에서; 기다리지 않고 발사만.
            _ = _viewModel.CheckForUpdatesAsync();
        }

        private void ApplyDensityProfile(Fenbetix.DensityProfile profile)
        {
            // head가 세션 시작에 고르는 단일 프로파일만 머지한다. 양쪽을 다
            // 넣고 키를 덮어쓰면 <profile> 판정 키가 두 번 덮여 되돌아가고
            // StaticResource가 고정인 컨트롤은 천장 높이에 그대로 남는다 —
            // 판정의 근거 밀도부터 어긋나면 이 UI 전체가 추정이다.
            var name = profile == Fenbetix.DensityProfile.Comfortable ? "Comfortable" : "Compact";
            // Any profile other than Comfortable resolves to the Compact dictionary. The same URI
            // serves as both base URI and Source.
            Resources.MergedDictionaries.Add(new Avalonia.Markup.Xaml.Styling.ResourceInclude(
                new Uri($"avares://Fenbetix/Styles/Density.{name}.axaml"))
            { Source = new Uri($"avares://Fenbetix/Styles/Density.{name}.axaml") });
        }
    }
}
