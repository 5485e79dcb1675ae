/*
 * Tests the SITL panel of MainViewModel: starting a bundled run, connecting to its base port,
 * stopping it, reacting to a port failure, and the RC and GPS frames it builds. TestSitlHost
 * records the bundled request and hands back a TestRun that completes only when stopped. It can
 * also print one failure line shortly after start. NewViewModel wires that host with an
 * FcPortFactory and a fresh settings file per test.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Fenbetix.Abstractions.Sitl;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Settings;
using Fenbetix.Core.Sitl;
using Fenbetix.Tests.Connection;
using Fenbetix.ViewModels;
using Fenbetix.ViewModels.Sitl;
using static Fenbetix.Tests.Connection.FcPortFactory;
using static Fenbetix.Tests.TestApp;

namespace Fenbetix.Tests.Sitl;

public class SitlViewModelTests
{
    /// <summary>설치본만 있는 SITL 호스트 — 실행은 정지할 때까지 끝나지 않고, <see cref="FailLine"/>이 있으면 그 줄을 찍는다.</summary>
    private sealed class TestSitlHost : ISitlHost
    {
        public string? FailLine { get; init; }

        public SitlBundledRunRequest? Started { get; private set; }

        public bool IsAvailable => true;
        public bool IsWslAvailable => false;
        public string? BundledBuild => "test";

        public Task<ISitlRun> StartBundledAsync(SitlBundledRunRequest request, Action<string>? output, CancellationToken cancellationToken)
        {
            Started = request;
            // The failure line arrives 50 ms later from the thread pool, after StartBundledAsync
            // has returned, as output from a running process would.
            if (FailLine is { } line)
                _ = Task.Run(async () => { await Task.Delay(50); output?.Invoke(line); });
            return Task.FromResult<ISitlRun>(new TestRun());
        }

        public Task<IReadOnlyList<string>> ListDistrosAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<string>>([]);
        public Task<SitlStepResult> ImportAsync(SitlImportRequest request, Action<string>? output, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<SitlStepResult> BuildAsync(SitlBuildRequest request, Action<string>? output, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ISitlRun> StartAsync(SitlRunRequest request, Action<string>? output, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private sealed class TestRun : ISitlRun
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
        /// StopAsync.
        /// </summary>
        private readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<int> Completion => _exit.Task;

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping completes the run with 143; TrySetResult leaves the first result in place
            // if stop is called again.
            _exit.TrySetResult(143);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>TCP 연결도 메모리 FC로 여는 팩토리와 SITL 호스트로 만든 주 창.</summary>
    private static MainViewModel NewViewModel(ISitlHost host) =>
        new(new FcPortFactory(), ParameterMetadataTable.LoadEmbedded(), null,
            new AppSettingsStore(Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json")), host);

    [AvaloniaFact]
    public async Task BundledRunConnectsToBasePortAndStopEndsIt()
    {
        // MAVLink 포트가 열린 것처럼 보이게 루프백에서 듣는다.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a free port, read back here as the base port.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var host = new TestSitlHost();
        await using MainViewModel vm = NewViewModel(host);
        SitlViewModel sitl = vm.Sitl!;
        sitl.BasePort = port.ToString();
        sitl.Flags.First(f => f.Name == "SITL_GPS").IsOn = true;

        await sitl.StartCommand.ExecuteAsync(null);
        // Environment is taken from the recorded request itself because record equality compares
        // that collection by reference; this line checks the port and the 0, the next the flag's
        // variable.
        Assert.Equal(new SitlBundledRunRequest(port, 0, host.Started!.Environment), host.Started);
        Assert.Contains(new KeyValuePair<string, string>("SITL_GPS", "1"), host.Started.Environment!);
        Assert.True(sitl.IsRunning);
        Assert.True(vm.IsConnected);
        Assert.Equal(port.ToString(), vm.TcpPort);

        await sitl.StopCommand.ExecuteAsync(null);
        // The run state changes asynchronously after stop, hence the wait.
        await Until(() => sitl.RunState == SitlRunState.Stopped);
        Assert.Equal("정지함", sitl.RunStatus);
        Assert.False(vm.IsConnected);
        listener.Stop();
    }

    [AvaloniaFact]
    public async Task PortInUseFailsTheRunAndSuggestsBasePlusTen()
    {
        // The failure names port 6762; the suggestion expected below is base 6760 + 10 = 6770.
        var host = new TestSitlHost { FailLine = "cannot listen on port 6762" };
        await using MainViewModel vm = NewViewModel(host);
        SitlViewModel sitl = vm.Sitl!;
        sitl.BasePort = "6760";

        await sitl.StartCommand.ExecuteAsync(null);
        await Until(() => sitl.RunState == SitlRunState.Failed && sitl.HasSuggestedPort);
        Assert.Contains("포트 6762를 열 수 없습니다", sitl.RunStatus);

        sitl.UseSuggestedPortCommand.Execute(null);
        Assert.Equal("6770", sitl.BasePort);
    }

    [AvaloniaFact]
    public async Task RcSwitchedOnBeforeRunSendsToBasePlusFourOfThatRun()
    {
        // RC 포트(base+4)에서 듣는다 — 실행 전에 켠 송신이 이 실행의 포트로 와야 한다.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener's port minus 4 becomes the base, so the RC sender's base + 4 lands on this
        // listener.
        var basePort = ((IPEndPoint)listener.LocalEndpoint).Port - 4;
        await using MainViewModel vm = NewViewModel(new TestSitlHost());
        SitlViewModel sitl = vm.Sitl!;
        sitl.AutoConnect = false;
        sitl.BasePort = basePort.ToString();
        sitl.Rc.IsSendEnabled = true;

        await sitl.StartCommand.ExecuteAsync(null);
        using TcpClient rc = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var frame = new byte[25];
        // Reads one whole 25-byte frame; both waits are bounded at 10 s.
        await rc.GetStream().ReadExactlyAsync(frame).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(SbusFrame.Header, frame[0]);
        await Until(() => sitl.Rc.Status == $"RC {basePort + 4}에 보내는 중");

        await sitl.StopCommand.ExecuteAsync(null);
        await Until(() => sitl.Rc.Status == "보내지 않음");
        listener.Stop();
    }

    [AvaloniaFact]
    public async Task RcFrameCarriesSticksArmAndModeSlot()
    {
        await using MainViewModel vm = NewViewModel(new TestSitlHost());
        SitlRcViewModel rc = vm.Sitl!.Rc;
        rc.Roll = 1950;
        rc.Pitch = 1200;
        rc.Throttle = 1300;
        rc.Yaw = 1000;
        rc.IsArmHigh = true;
        rc.ModeSlot = 3;

        var microseconds = SbusFrame.Unpack(rc.BuildFrame()).Select(SbusFrame.RawToMicroseconds).ToArray();
        // Channels 1–7 rounded to whole microseconds: roll, pitch, throttle and yaw, then the arm
        // switch as 1950, mode slot 3 as 1425, and 1500 on channel 7.
        Assert.Equal([1950, 1200, 1300, 1050, 1950, 1425, 1500], microseconds[..7].Select(us => Math.Round(us)));
    }

    [AvaloniaFact]
    public async Task GpsFrameCarriesPositionAndTimeOfWeek()
    {
        await using MainViewModel vm = NewViewModel(new TestSitlHost());
        SitlGpsViewModel gps = vm.Sitl!.Gps;
        gps.Latitude = 35.1;

        // Skips the 6-byte UBX header (two sync bytes, class, id, two length bytes) to reach the
        // NAV-PVT payload.
        byte[] payload = gps.BuildFrame()[6..];
        // GPS 주는 일요일 0시에 시작하고 UTC보다 윤초 18초 앞선다.
        DateTime now = DateTime.UtcNow.AddSeconds(18);
        double weekMs = ((int)now.DayOfWeek * 86400 + now.TimeOfDay.TotalSeconds) * 1000;
        // Latitude is stored in 1e-7 degree units, so 35.1 becomes 351000000; the ±2 s window
        // covers the time between building the frame and computing weekMs.
        Assert.Equal(351000000, BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(UbxNavPvt.OffsetLat)));
        Assert.InRange(BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(UbxNavPvt.OffsetITow)), weekMs - 2000, weekMs + 2000);
    }
}
