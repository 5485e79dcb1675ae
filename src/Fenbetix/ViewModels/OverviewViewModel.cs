/*
 * Turns the owning main view model's state and telemetry into a read-only flight dashboard: HUD
 * values, arm, flight-mode, link and parameter status, a preflight checklist, battery, GPS and
 * system cards, and a collapsible status strip. The constructor subscribes to the owner's property
 * changes, single telemetry samples, telemetry batches and output-layout changes, and Dispose
 * removes those same four handlers. A single sample updates HUD numbers at once but only records
 * system measurements and marks dirty card lines. A batch then rebuilds flight mode, firmware,
 * system cards, preflight and HUD staleness in one pass. Card rows are redrawn only while the
 * tab's LazyView says to update and the card is expanded, and CatchUpCards redraws them from the
 * recorded values once the tab or card becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Radio;
using Fenbetix.Core.Settings;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels;

/// <summary>
/// 개요 탭 — 비행자가 보는 첫 화면. 읽기 전용 대시보드.
/// 구성: 시동 / 사전 점검 / 비행 모드 / 링크 / 파라미터 상태 · HUD(자세계) · 배터리 / GPS / 시스템 카드.
/// </summary>
public sealed partial class OverviewViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Static immutable brushes shared by every instance; RefreshArmStatus picks one for the arm
    /// panel background (armed, disarmed, disconnected).
    /// </summary>
    private static readonly IImmutableSolidColorBrush ArmedBrush = new ImmutableSolidColorBrush(Color.Parse("#B71C1C"));
    private static readonly IImmutableSolidColorBrush DisarmedBrush = new ImmutableSolidColorBrush(Color.Parse("#2D2D35"));
    private static readonly IImmutableSolidColorBrush DisconnectedBrush = new ImmutableSolidColorBrush(Color.Parse("#242428"));

    /// <summary>연결 직후 한 번 읽어 두는 시스템 측정 채널.</summary>
    private static readonly string[] InitialSystemChannels =
    {
        "sys.cpu", "sys.ctrl_hz", "sys.ctrl_us", "sys.ctrl_usmax", "sys.imu_shz", "sys.imu_lost", "temp.imu",
        "sys.imu1_shz", "sys.imu1_lost", "imu1.temp", "imu1.acc_x", "baro.press", "temp.baro", "mag.field", "sys.cpu_temp",
    };

    /// <summary>HUD 신선도를 보는 채널 — 0·1 자세, 2 고도, 3 속도, 4 상승률.</summary>
    private static readonly string[] HudStaleChannels = { "att.roll", "att.pitch", "hud.alt", "hud.groundspeed", "hud.climb" };

    /// <summary>
    /// Created on first read of TabView with CatchUpCards as its callback, so the cards are rebuilt
    /// from stored values when the tab becomes visible.
    /// </summary>
    private LazyView? _tabView;

    /// <summary>HUD 탭이 보일 때(Visible)만 갱신한다.</summary>
    public LazyView TabView => _tabView ??= new LazyView(CatchUpCards);

    /// <summary>
    /// Order matters here: handlers are attached first, then the IMU toggles are created, then
    /// saved strip visibility is loaded, then values the owner already holds are replayed and every
    /// status block is computed once, so the tab starts filled in rather than at defaults.
    /// </summary>
    public OverviewViewModel(MainViewModel owner)
    {
        Owner = owner;
        // Writes the backing field rather than the generated property, so no change notification
        // is raised while the object is still being built.
        _isConnected = owner.IsConnected;

        owner.PropertyChanged += OnOwnerPropertyChanged;
        owner.TelemetryApplied += OnTelemetryApplied;
        owner.TelemetryBatchApplied += OnTelemetryBatchApplied;
        owner.Outputs.PropertyChanged += OnOutputsPropertyChanged;

        // Reading Imu0Use and Imu1Use here runs their lazy getters, which create the toggle view
        // models with OnImuUseToggled as their callback.
        _imu0Line.Use = Imu0Use;
        _imu1Line.Use = Imu1Use;
        LoadStripVisibility();
        LoadInitialTelemetry();
        RefreshSystemCards(force: true);
        RefreshAllStatus();
        RefreshPreflight();
        RefreshHudStaleness();
    }

    public MainViewModel Owner { get; }

    /// <summary>시동 상태 — 키 잠금(MainView) 연동용.</summary>
    public bool IsArmed => Owner.IsArmed;

    /// <summary>HUD 고도 칩 — 숫자만, 단위는 칩 라벨("고도 m")에.</summary>
    public string AltitudeValueText => IsConnected ? $"{Altitude:0.0}" : "—";

    /// <summary>HUD 속도 칩 값 — 숫자만, 단위는 칩 라벨에.</summary>
    public string GroundspeedValueText => IsConnected ? $"{Groundspeed:0.0}" : "—";

    /// <summary>HUD 배터리 전압 칩 값 — 소수 둘째 자리, 단위는 라벨("배터리 전압 V").</summary>
    public string BatteryVoltageValueText
    {
        // Checks run in this order: no link gives "—", a battery reported as not connected gives
        // "없음", otherwise the report's volts use two decimals with the invariant culture, e.g.
        // 11.1 becomes "11.10"; a report without volts also gives "—".
        get
        {
            if (!IsConnected)
                return "—";

            if (IsBatteryNotConnected)
                return "없음";

            return _battery.Volts?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—";
        }
    }

    /// <summary>
    /// 배터리가 달리지 않았다: 상태가 "연결 없음"(USB 전원).
    /// 값 없음(— 표시)은 아직 값을 못 받은 상태지 "없음"이 아니다.
    /// </summary>
    public bool IsBatteryNotConnected => _battery.Condition == BatteryCondition.NotConnected;

    /// <summary>HUD GPS 칩 값 — 위성 수만(fix 종류는 GPS 카드), 단위는 라벨("위성 개").</summary>
    public string GpsSatellitesValueText => IsConnected && HasGpsFix && !double.IsNaN(_lastGpsSats) ? $"{(int)_lastGpsSats}" : "—";

    /// <summary>
    /// Becomes true once RefreshFirmware stores a non-empty board UID text; the generated
    /// BoardIdText setter also raises this name.
    /// </summary>
    public bool HasBoardId => BoardIdText.Length > 0;

    /// <summary>
    /// Copies the owner's latest value for each HUD and GPS channel, so a newly built view does not
    /// show zeros until the next sample; channels with no value keep their defaults. System
    /// channels are replayed through RecordSystemSample with an empty unit and the current time, so
    /// they set dirty lines the same way live samples do.
    /// </summary>
    private void LoadInitialTelemetry()
    {
        if (Owner.TryGetTelemetry("att.roll", out var roll))
            Roll = roll;
        if (Owner.TryGetTelemetry("att.pitch", out var pitch))
            Pitch = pitch;
        if (Owner.TryGetTelemetry("att.yaw", out var yaw))
            Yaw = yaw;
        if (Owner.TryGetTelemetry("hud.alt", out var alt))
            Altitude = alt;
        if (Owner.TryGetTelemetry("hud.groundspeed", out var speed))
        {
            Groundspeed = speed;
            Airspeed = speed;
        }
        if (Owner.TryGetTelemetry("hud.climb", out var climb))
            ClimbRate = climb;
        if (Owner.TryGetTelemetry("gps.fix", out var fix))
            ApplyGpsFix(fix);
        if (Owner.TryGetTelemetry("gps.sats", out var sats))
            ApplyGpsSats(sats);
        foreach (string channel in InitialSystemChannels)
        {
            if (Owner.TryGetTelemetry(channel, out var value))
                RecordSystemSample(new TelemetrySample(channel, value, string.Empty, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>
    /// Runs for every sample the owner applies. Every sample first goes to the system-measurement
    /// recorder, then HUD channels update their property only when the value moves by 0.0001 or
    /// more, e.g. a roll change from 10.00001 to 10.00005 raises no notification.
    /// </summary>
    private void OnTelemetryApplied(TelemetrySample sample)
    {
        if (_disposed)
            return;

        // 시스템 측정값은 HUD가 보이지 않아도 기록한다 — 다른 탭에서 돌아왔을 때 값이 비어 보이지 않도록.
        // 값을 기록만 하고 카드는 보이는 동안만 다시 계산한다(RefreshSystemCards).
        RecordSystemSample(sample);

        // att.yaw takes both paths: RecordSystemSample has already stored it as the magnetometer
        // line's heading, and here it sets the HUD yaw.
        switch (sample.Channel)
        {
            case "att.roll":
                if (!AreClose(Roll, sample.Value)) Roll = sample.Value;
                break;
            case "att.pitch":
                if (!AreClose(Pitch, sample.Value)) Pitch = sample.Value;
                break;
            case "att.yaw":
                if (!AreClose(Yaw, sample.Value)) Yaw = sample.Value;
                break;
            case "hud.alt":
                if (!AreClose(Altitude, sample.Value)) Altitude = sample.Value;
                break;
            case "hud.groundspeed":
                if (!AreClose(Groundspeed, sample.Value))
                {
                    // The ground speed sample also fills Airspeed; no separate airspeed channel is
                    // read anywhere in this class.
                    Groundspeed = sample.Value;
                    Airspeed = sample.Value;
                }
                break;
            case "hud.climb":
                if (!AreClose(ClimbRate, sample.Value)) ClimbRate = sample.Value;
                break;
            case "gps.fix":
                ApplyGpsFix(sample.Value);
                break;
            case "gps.sats":
                ApplyGpsSats(sample.Value);
                break;
        }
    }

    /// <summary>
    /// Called after the owner finishes a batch of samples, so the costlier recalculations run once
    /// per batch instead of once per sample.
    /// </summary>
    private void OnTelemetryBatchApplied()
    {
        if (_disposed)
            return;

        // 비행 모드·펌웨어·시스템 카드·사전 점검·HUD 신선도는 묶음 직후 한 번만 재계산한다.
        RefreshFlightMode();
        RefreshFirmware();
        RefreshSystemCards();
        RefreshPreflight();
        RefreshHudStaleness();
    }

    /// <summary>
    /// _lastGpsFix starts as NaN and AreClose is false for NaN, so the first value after start or
    /// after a disconnect is always applied even if it equals the old one.
    /// </summary>
    private void ApplyGpsFix(double value)
    {
        if (AreClose(_lastGpsFix, value))
            return;

        _lastGpsFix = value;
        // The cast truncates toward zero, so a value of 2.9 would be treated as fix type 2.
        int fix = (int)value;

        // Fix values 0 and 1 both count as no fix; only 2 and above set HasGpsFix and build the
        // summary from the fix name and satellite count.
        if (fix <= 1)
        {
            HasGpsFix = false;
            GpsFixTypeText = "fix 없음";
            GpsStatusText = "fix 없음";
        }
        else
        {
            // MAVLink GpsFixType — 3D/DGPS/RTK까지. 더 큰 값은 의미를 확인하지 않았다(가정 금지).
            HasGpsFix = true;
            GpsFixTypeText = fix switch
            {
                2 => "2D Fix",
                3 => "3D Fix",
                4 => "DGPS",
                5 => "RTK Float",
                6 => "RTK Fixed",
                _ => $"Fix {fix} (의미 확인 필요)",
            };
            UpdateGpsStatusSummary();
        }

        // 위성 수는 fix_type과 별도 채널로 온다(GPS_RAW_INT.satellites_visible).
        OnPropertyChanged(nameof(GpsSatellitesValueText));
    }

    /// <summary>
    /// Same NaN-seeded dedupe as the fix. A value of 7.0 gives "7개", and with a DGPS fix the card
    /// summary becomes "DGPS (7개)".
    /// </summary>
    private void ApplyGpsSats(double value)
    {
        if (AreClose(_lastGpsSats, value))
            return;

        _lastGpsSats = value;
        int sats = (int)value;
        GpsSatellitesText = $"{sats}개";
        UpdateGpsStatusSummary();
        OnPropertyChanged(nameof(GpsSatellitesValueText));
    }

    /// <summary>
    /// GPS 시스템 카드 요약 — fix 종류(fix_type)와 위성 수(GPS_RAW_INT.satellites_visible)를
    /// 하나의 문장으로 합친다(예: "3D Fix (12개)").
    /// </summary>
    private void UpdateGpsStatusSummary()
    {
        if (!HasGpsFix)
        {
            GpsStatusText = "fix 없음";
            return;
        }

        // GpsSatellitesText stays "—" until a satellite sample arrives or after a disconnect
        // reset, and then the summary shows the fix type alone.
        GpsStatusText = GpsSatellitesText == "—" ? GpsFixTypeText : $"{GpsFixTypeText} ({GpsSatellitesText})";
    }

    /// <summary>
    /// Three independent switches run for each change, so one property can trigger several of them:
    /// IsConnected reaches the first two, and CurrentLinkHealth and LinkHealthDetail reach the last
    /// two.
    /// </summary>
    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed)
            return;

        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsConnected):
                IsConnected = Owner.IsConnected;
                // The connect time lets RefreshFirmware pass how long the link has been up. A
                // disconnect clears it, so the elapsed time becomes zero.
                _connectedAt = Owner.IsConnected ? DateTimeOffset.UtcNow : null;
                // 연결 전환 시점에도 펌웨어 표시를 한 번 더 평가한다.
                RefreshFirmware();
                RefreshAllStatus();
                // The sensor reset runs only after the status texts have already switched to their
                // disconnected forms.
                if (!Owner.IsConnected)
                    ResetSensorsOnDisconnect();
                RefreshHudStaleness();
                break;

            case nameof(MainViewModel.IsArmed):
                RefreshArmStatus();
                // 시동 여부는 IMU 선택 버튼의 "시동 중 변경 불가"에 같이 섞인다 — 둘은 같은 경로로 묶는다.
                RefreshImuSelection();
                break;

            case nameof(MainViewModel.IsVehicleAlive):
                RefreshVehicleAlive();
                break;

            case nameof(MainViewModel.LinkQualityText):
                RefreshLinkQuality();
                break;

            case nameof(MainViewModel.HasParameters):
                // HasParameters is a local copy of the owner's flag that the view can bind to; the
                // forced system-card refresh below also re-runs the IMU toggle visibility through
                // the Imu0 and Imu1 lines.
                HasParameters = Owner.HasParameters;
                RefreshParameterNotice();
                // INS_USE/INS_USE2가 읽혔는지가 IMU 선택 풀의 가시성을 가른다 — 다시 계산한다.
                RefreshSystemCards(force: true);
                break;

            case nameof(MainViewModel.IsBusy):
                RefreshParameterNotice();
                RefreshImuSelection();
                break;

            case nameof(MainViewModel.LatestWarningText):
            case nameof(MainViewModel.LatestWarningSeverity):
                // Both values are copied together whichever one changed, so the text and the
                // severity can never come from different warnings.
                HudAlertText = Owner.LatestWarningText;
                HudAlertSeverity = Owner.LatestWarningSeverity;
                break;

            case nameof(MainViewModel.FpgaFc):
                RefreshFlightMode();
                break;

            case nameof(MainViewModel.FirmwareProtocolRevision):
                RefreshFirmware();
                break;
        }

        // 사전점검 스냅샷을 다시 계산할 사유 — 연결·시동·파라미터·펌웨어 리버전·링크 건강도·사전점검 실패 보고.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsConnected):
            case nameof(MainViewModel.IsArmed):
            case nameof(MainViewModel.HasParameters):
            case nameof(MainViewModel.FirmwareProtocolRevision):
            case nameof(MainViewModel.CurrentLinkHealth):
            case nameof(MainViewModel.LinkHealthDetail):
            case nameof(MainViewModel.LatestPreArm):
                RefreshPreflight();
                break;
        }

        // 링크 품질이 바뀌면 시스템 카드와 상태줄을 다시 그린다.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.CurrentLinkHealth):
            case nameof(MainViewModel.LinkHealthDetail):
                RefreshSystemCards(force: true);
                RefreshStatusStrip();
                break;
        }
    }

    /// <summary>링크가 끊기면 GPS·시스템 측정값을 초기화한다.</summary>
    private void ResetSensorsOnDisconnect()
    {
        // Resetting the dedupe keys to NaN makes the first GPS samples after a reconnect always
        // apply.
        _lastGpsFix = double.NaN;
        _lastGpsSats = double.NaN;
        HasGpsFix = false;
        GpsFixTypeText = "fix 없음";
        GpsSatellitesText = "—";
        GpsStatusText = "fix 없음";
        // ResetSystemCards clears every recorded measurement and the IMU selection, then forces a
        // redraw, which takes the disconnected branch of RefreshSystemCards.
        ResetSystemCards();

        // HUD 칩 문구를 다시 읽게 한다.
        OnPropertyChanged(nameof(AltitudeValueText));
        // These chip texts read state that raises no notification of its own (_battery and
        // _lastGpsSats), so they are raised here after the reset.
        OnPropertyChanged(nameof(GroundspeedValueText));
        OnPropertyChanged(nameof(BatteryVoltageValueText));
        OnPropertyChanged(nameof(GpsSatellitesValueText));
    }

    /// <summary>
    /// Recomputes every status block that depends only on the owner, in one call; used at
    /// construction and on each connect or disconnect.
    /// </summary>
    private void RefreshAllStatus()
    {
        RefreshArmStatus();
        RefreshFlightMode();
        RefreshVehicleAlive();
        RefreshLinkQuality();
        HasParameters = Owner.HasParameters;
        RefreshParameterNotice();
    }

    private void RefreshArmStatus()
    {
        // IsArmed only forwards Owner.IsArmed, so its change must be raised here for bindings such
        // as the key lock.
        OnPropertyChanged(nameof(IsArmed));

        // The connection check comes first, so a leftover armed flag from the owner is not shown
        // while there is no link.
        if (!Owner.IsConnected)
        {
            ArmStatusText = "연결 안 됨";
            ArmStatusSubText = "FC에 연결되지 않았습니다.";
            ArmStatusBackground = DisconnectedBrush;
            return;
        }

        if (Owner.IsArmed)
        {
            ArmStatusText = "시동됨";
            ArmStatusSubText = "모터 회전 중 · 안전 거리를 유지하세요";
            ArmStatusBackground = ArmedBrush;
        }
        else
        {
            ArmStatusText = "시동 꺼짐";
            ArmStatusSubText = "모터 정지 (안전)";
            ArmStatusBackground = DisarmedBrush;
        }
    }

    /// <summary>
    /// With no FpgaFc object the mode code passed is null; FlightModes.Describe decides the text
    /// for that case.
    /// </summary>
    private void RefreshFlightMode()
    {
        // 비행 모드 코드(FpgaFc.CustomMode)와 프로토콜 리버전으로 문구를 만든다.
        FlightModeText = Owner.IsConnected
            ? FlightModes.Describe(Owner.FpgaFc?.CustomMode, Owner.FirmwareProtocolRevision)
            : "—";
    }

    /// <summary>
    /// Asks FirmwareCompatibility for a display text and a warning, passing whether an FpgaFc
    /// exists, its firmware version and the time since connect. With no link the pair is "—" and an
    /// empty warning. The board UID becomes empty when there is no link or no version, which makes
    /// HasBoardId false.
    /// </summary>
    private void RefreshFirmware()
    {
        // 연결된 뒤 지난 시간과 함께 펌웨어 호환성 문구를 계산한다.
        (string text, string warning) = Owner.IsConnected
            ? FirmwareCompatibility.Describe(Owner.FpgaFc is not null, Owner.FpgaFc?.FirmwareVersion,
                _connectedAt is { } connectedAt ? DateTimeOffset.UtcNow - connectedAt : TimeSpan.Zero)
            : ("—", string.Empty);

        if (FirmwareText != text)
            FirmwareText = text;

        if (FirmwareWarning != warning)
            FirmwareWarning = warning;

        string boardIdText = Owner.IsConnected
            ? Owner.FpgaFc?.FirmwareVersion?.UidText ?? string.Empty
            : string.Empty;

        if (BoardIdText != boardIdText)
            BoardIdText = boardIdText;
    }

    /// <summary>
    /// Picks one of three notices: no link, the owner busy (shown as reading parameters), or
    /// connected and idle. HasParameters is not checked here.
    /// </summary>
    private void RefreshParameterNotice()
    {
        ParameterNoticeText = !Owner.IsConnected
            ? "연결하면 파라미터를 자동으로 읽습니다."
            : Owner.IsBusy
                ? "파라미터 읽는 중…"
                : "파라미터를 아직 읽지 못했습니다. 파라미터 탭에서 [전체 읽기]를 누르세요.";
    }

    /// <summary>
    /// With no link the vehicle counts as alive, so no "not responding" state is shown while
    /// disconnected; the text is then "—".
    /// </summary>
    private void RefreshVehicleAlive()
    {
        IsVehicleAlive = !Owner.IsConnected || Owner.IsVehicleAlive;
        VehicleAliveText = !Owner.IsConnected ? "—"
            : Owner.IsVehicleAlive ? "정상" : "응답 없음";
    }

    /// <summary>
    /// A blank or whitespace owner text also shows as "—".
    /// </summary>
    private void RefreshLinkQuality()
    {
        // 문구는 MainViewModel.LinkQualityText를 그대로 쓴다.
        LinkQualityText = !Owner.IsConnected ? "—"
            : string.IsNullOrWhiteSpace(Owner.LinkQualityText) ? "—"
            : Owner.LinkQualityText;
    }

    /// <summary>
    /// Uses a fixed absolute tolerance of 0.0001. Any comparison with NaN returns false, so NaN
    /// always counts as a change.
    /// </summary>
    private static bool AreClose(double a, double b) => Math.Abs(a - b) < 0.0001;

    /// <summary>
    /// Can be called more than once. _disposed is set before the handlers are detached, so any
    /// handler that still runs returns at its guard; the HUD rows are unhooked as well as the four
    /// owner events.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        UnhookHudRows();
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
        Owner.TelemetryApplied -= OnTelemetryApplied;
        Owner.TelemetryBatchApplied -= OnTelemetryBatchApplied;
        Owner.Outputs.PropertyChanged -= OnOutputsPropertyChanged;
    }

    private bool _disposed;
    /// <summary>
    /// True only while RestoreCollapsedCards runs, so applying saved card states does not write
    /// them straight back to the settings.
    /// </summary>
    private bool _restoringCards;
    private DateTimeOffset? _connectedAt;

    // ---- HUD 신선도 ----

    private readonly TelemetryRowViewModel?[] _hudStaleRows = new TelemetryRowViewModel?[HudStaleChannels.Length];

    /// <summary>HUD 채널 행의 오래됨을 타일 단위 플래그로 옮기고 상태줄을 다시 계산한다.</summary>
    internal void RefreshHudStaleness()
    {
        // Runs on construction, on connect changes, on each telemetry batch and whenever a hooked
        // row's IsStale changes.
        if (_disposed)
            return;

        bool connected = Owner.IsConnected;
        // Rows are looked up again on every call because the owner may replace them; passing null
        // while disconnected unhooks the old rows.
        for (int i = 0; i < HudStaleChannels.Length; i++)
            HookHudRow(i, connected ? Owner.FindTelemetryRow(HudStaleChannels[i]) : null);

        // A missing row counts as stale, but every flag is gated on the link, so all four tiles
        // read not stale while disconnected. Attitude is stale when either roll or pitch is; yaw
        // is not watched.
        bool attitudeStale = connected && (IsRowStale(0) || IsRowStale(1));
        bool altitudeStale = connected && IsRowStale(2);
        bool speedStale = connected && IsRowStale(3);
        bool climbRateStale = connected && IsRowStale(4);

        if (IsAttitudeStale != attitudeStale)
            IsAttitudeStale = attitudeStale;
        if (IsAltitudeStale != altitudeStale)
            IsAltitudeStale = altitudeStale;
        if (IsSpeedStale != speedStale)
            IsSpeedStale = speedStale;
        if (IsClimbRateStale != climbRateStale)
            IsClimbRateStale = climbRateStale;

        // The strip texts are rebuilt on every staleness pass, not on each sample.
        RefreshStatusStrip();
    }

    private bool IsRowStale(int index)
    {
        var row = _hudStaleRows[index];
        return row is null || row.IsStale;
    }

    /// <summary>
    /// The reference check stops the same row from being subscribed twice. The previous row is
    /// unsubscribed before the slot is replaced, so a dropped row keeps no handler from this view.
    /// </summary>
    private void HookHudRow(int index, TelemetryRowViewModel? row)
    {
        var previous = _hudStaleRows[index];
        if (ReferenceEquals(previous, row))
            return;

        if (previous is not null)
            previous.PropertyChanged -= OnHudRowPropertyChanged;

        _hudStaleRows[index] = row;

        if (row is not null)
            row.PropertyChanged += OnHudRowPropertyChanged;
    }

    /// <summary>
    /// Only IsStale changes matter. The resulting full pass also re-hooks rows, but the reference
    /// check keeps that cheap.
    /// </summary>
    private void OnHudRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TelemetryRowViewModel.IsStale))
            RefreshHudStaleness();
    }

    private void UnhookHudRows()
    {
        for (int i = 0; i < _hudStaleRows.Length; i++)
            HookHudRow(i, null);
    }

    // ---- 카드 펼침/접힘 ----

    /// <summary>카드 토글(헤더 행·화살표) — CommandParameter = OverviewCard 이름.</summary>
    [RelayCommand]
    private void ToggleCard(string? card)
    {
        // The parameter is parsed case-sensitively against OverviewCard names; an unknown or null
        // name leaves every card unchanged.
        if (Enum.TryParse(card, out OverviewCard which))
            SetCardExpanded(which, !IsCardExpanded(which));
    }

    /// <summary>
    /// The default arm maps System, and any other value, to the system card flag.
    /// </summary>
    public bool IsCardExpanded(OverviewCard card) => card switch
    {
        OverviewCard.Preflight => IsPreflightCardExpanded,
        OverviewCard.Link => IsLinkCardExpanded,
        OverviewCard.Battery => IsBatteryCardExpanded,
        OverviewCard.Gps => IsGpsCardExpanded,
        _ => IsSystemCardExpanded,
    };

    /// <summary>카드 하나의 펼침 상태를 정한다.</summary>
    public void SetCardExpanded(OverviewCard card, bool expanded)
    {
        // Each setter is a generated property, so a real change runs the matching partial hook
        // below.
        switch (card)
        {
            case OverviewCard.Preflight: IsPreflightCardExpanded = expanded; break;
            case OverviewCard.Link: IsLinkCardExpanded = expanded; break;
            case OverviewCard.Battery: IsBatteryCardExpanded = expanded; break;
            case OverviewCard.Gps: IsGpsCardExpanded = expanded; break;
            case OverviewCard.System: IsSystemCardExpanded = expanded; break;
        }
    }

    /// <summary>
    /// All five generated change hooks funnel into one handler, so saving and catch-up behave the
    /// same for every card.
    /// </summary>
    partial void OnIsPreflightCardExpandedChanged(bool value) => OnCardExpandedChanged(value);
    partial void OnIsLinkCardExpandedChanged(bool value) => OnCardExpandedChanged(value);
    partial void OnIsBatteryCardExpandedChanged(bool value) => OnCardExpandedChanged(value);
    partial void OnIsGpsCardExpandedChanged(bool value) => OnCardExpandedChanged(value);
    partial void OnIsSystemCardExpandedChanged(bool value) => OnCardExpandedChanged(value);

    /// <summary>
    /// Outside a restore, the names of all collapsed cards are saved in enum order, e.g. collapsing
    /// Battery and Gps stores those two names, and expanding everything stores null. Expanding a
    /// card while the tab is visible redraws the cards at once, because their rows were skipped
    /// while collapsed.
    /// </summary>
    private void OnCardExpandedChanged(bool expanded)
    {
        if (!_restoringCards)
        {
            // 접힌 카드 목록을 UI 설정에 저장한다(모두 펼쳐져 있으면 null).
            List<string> collapsed = Enum.GetValues<OverviewCard>().Where(c => !IsCardExpanded(c)).Select(c => c.ToString()).ToList();
            Owner.UpdateUiSettings(ui => ui with { CollapsedCards = collapsed.Count == 0 ? null : collapsed });
        }

        // 탭이 보이는 동안 펼치면 카드 값을 따라잡는다.
        if (expanded && TabView.IsVisible)
            CatchUpCards();
    }

    /// <summary>UI 설정의 접힘 목록을 펼침 상태로 옮긴다(목록이 없으면 모두 펼침). 복원 중에는 저장하지 않는다.</summary>
    internal void RestoreCollapsedCards(IReadOnlyList<string>? collapsed)
    {
        // The flag is set inside try/finally, so saving resumes even if a setter throws. A null
        // list expands every card; catch-up redraws still happen when the tab is visible.
        _restoringCards = true;
        try
        {
            foreach (OverviewCard card in Enum.GetValues<OverviewCard>())
                SetCardExpanded(card, collapsed is null || !collapsed.Contains(card.ToString()));
        }
        finally
        {
            _restoringCards = false;
        }
    }

    /// <summary>탭이 보이고 카드가 펼쳐져 있을 때만 갱신.</summary>
    private bool IsCardLive(bool expanded) => TabView.ShouldUpdate() && expanded;

    /// <summary>탭이 보이거나 카드를 펼칠 때 호출 — 기록해 둔 값으로 카드를 한 번에 다시 그린다.</summary>
    private void CatchUpCards()
    {
        // Forces all system lines, then battery values and preflight rows, to be rebuilt from the
        // stored state, since updates were skipped while they were hidden.
        if (_disposed)
            return;

        RefreshSystemCards(force: true);
        ApplyBatteryCard();
        RefreshPreflight();
    }

    /// <summary>
    /// Every card starts expanded until RestoreCollapsedCards applies the saved list.
    /// </summary>
    [ObservableProperty] private bool _isPreflightCardExpanded = true;
    [ObservableProperty] private bool _isLinkCardExpanded = true;
    [ObservableProperty] private bool _isBatteryCardExpanded = true;
    [ObservableProperty] private bool _isGpsCardExpanded = true;
    [ObservableProperty] private bool _isSystemCardExpanded = true;

    // ---- HUD ----
    [ObservableProperty] private double _roll;
    [ObservableProperty] private double _pitch;
    [ObservableProperty] private double _yaw;
    /// <summary>
    /// NotifyPropertyChangedFor raises the chip text as well, so the chip follows each accepted
    /// altitude change.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(AltitudeValueText))] private double _altitude;
    [ObservableProperty] private double _airspeed;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(GroundspeedValueText))] private double _groundspeed;
    [ObservableProperty] private double _climbRate;

    // ---- Left column ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AltitudeValueText), nameof(GroundspeedValueText), nameof(BatteryVoltageValueText), nameof(GpsSatellitesValueText), nameof(IsTopBatteryLow))]
    private bool _isConnected;
    /// <summary>
    /// Starts true so no "not responding" state is shown before the first status refresh.
    /// </summary>
    [ObservableProperty] private bool _isVehicleAlive = true;
    [ObservableProperty] private string _armStatusText = "연결 안 됨";
    [ObservableProperty] private string _armStatusSubText = "FC에 연결되지 않았습니다.";
    [ObservableProperty] private IBrush _armStatusBackground = DisconnectedBrush;
    [ObservableProperty] private string _flightModeText = "—";
    [ObservableProperty] private string _vehicleAliveText = "—";
    [ObservableProperty] private string _linkQualityText = "—";
    [ObservableProperty] private string _batteryVoltageText = "—";
    [ObservableProperty] private string _batteryCurrentText = "—";
    [ObservableProperty] private string _batteryRemainingText = "—";
    [ObservableProperty] private string _batteryStatusText = "—";
    [ObservableProperty] private bool _hasBatteryMonitor;
    [ObservableProperty] private bool _hasGpsFix;
    [ObservableProperty] private string _gpsFixTypeText = "fix 없음";
    [ObservableProperty] private string _gpsSatellitesText = "—";
    [ObservableProperty] private string _gpsStatusText = "fix 없음";
    [ObservableProperty] private bool _hasParameters;
    [ObservableProperty] private string _parameterNoticeText = "연결하면 파라미터를 자동으로 읽습니다.";
    [ObservableProperty] private string _hudAlertText = string.Empty;
    [ObservableProperty] private int _hudAlertSeverity = 6;
    [ObservableProperty] private string _firmwareText = "—";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBoardId))] private string _boardIdText = string.Empty;
    [ObservableProperty] private string _firmwareWarning = string.Empty;
    /// <summary>
    /// NaN marks "no sample yet" for GPS dedupe and for the satellite chip.
    /// </summary>
    private double _lastGpsFix = double.NaN;
    private double _lastGpsSats = double.NaN;

    // 시스템 측정값 — 폴링 없이 텔레메트리 핸들러에서 받아 둔다.
    // 카드는 펼쳐진 동안만 다시 계산한다. CPU 이용률은 CPU 카드에 온도와 함께 쓴다.
    private double? _cpu, _ctrlHz, _ctrlUs, _ctrlUsMax, _imuShz, _imuLost, _imuTemp;

    // INS 둘째 줄(xfc01 · FC 문구의 "IMU2" = IMU1, U404) — 값을 한 번이라도 받았을 때만 보인다.
    private double? _imu1Shz, _imu1Lost, _imu1Temp;
    /// <summary>
    /// Set by the first IMU1 channel sample and cleared only on disconnect; it decides whether the
    /// IMU1 line is visible.
    /// </summary>
    private bool _imu1Seen;
    private double? _baroPress, _baroTemp, _magGauss, _heading, _magTemp, _cpuTemp;
    /// <summary>
    /// Each line takes a title and a tooltip text; its value text, dot state and warning colours
    /// are set later through Apply in RefreshSystemCards.
    /// </summary>
    private readonly SystemLineViewModel _cpuLine = new("CPU", "CPU 이용률(SYS_STATUS load) · FPGA 칩 내장 센서 온도(FPGA_TEMP, 약 ±2 °C). 온도 75 °C 이상 노란색, 85 °C 이상 빨간색(FC도 경고를 보냅니다). 온도를 재지 못하는 비트스트림은 보내지 않아 이용률만 보입니다.");
    private readonly SystemLineViewModel _controlHzLine = new("제어 루프", "제어 루프 주파수(CTRL_HZ) · 자세 추정+제어 1회 평균 소요 시간(CTRL_US)과 최대(CTRL_USMAX). 점은 자세 추정(AHRS, SYS_STATUS bit21) 상태입니다.");
    private readonly SystemLineViewModel _imu0Line = new("IMU0", "샘플링(IMU_SHZ) · 놓친 샘플 누적(IMU_LOST, 늘면 경고색) · 온도(IMU_TEMP). 점은 자이로·가속도(SYS_STATUS bit0·1) 상태입니다. 자이로 정상 = IMU 900 Hz 이상이고 부팅 시 자이로 보정 성공, 가속도 정상 = IMU 900 Hz 이상이고 레벨 보정 완료.");
    private readonly SystemLineViewModel _imu1Line = new("IMU1", "둘째 IMU: 샘플링(IMU1_SHZ) · 놓친 샘플 누적(IMU1_LOST, 늘면 경고색) · 온도(SCALED_IMU2). xfc01만 보냅니다.");
    private readonly SystemLineViewModel _baroLine = new("기압계", "SCALED_PRESSURE 절대 기압·온도. 점은 SYS_STATUS bit3 상태입니다.");
    private readonly SystemLineViewModel _magLine = new("지자기", "방위(자세 추정 yaw), SCALED_IMU 자력계 세기, 지자기 칩 온도(MAG_TEMP). 3축 값은 텔레메트리 탭 mag.x/y/z. 사용 여부는 SYS_STATUS bit2 enabled(COMPASS_USE)입니다.");
    private readonly SystemLineViewModel _gpsLine = new("GPS", "GPS_RAW_INT fix·위성 수(fix_type 0 = 수신기 없음, 1 = fix 없음). 점은 SYS_STATUS bit5 상태이며 fix_type > 0일 때만 켜집니다.");
    private readonly SystemLineViewModel _rcLine = new("RC 수신", "SYS_STATUS bit16(RC 수신기) 상태입니다.");
    /// <summary>
    /// One tracker for each IMU's lost-sample counter; TrackLost marks the line dirty only when a
    /// tracker's warning state flips.
    /// </summary>
    private readonly ImuLostTracker _imuLostTracker = new();
    private readonly ImuLostTracker _imu1LostTracker = new();

    /// <summary>
    /// Built on first read with a fixed order of eight lines, which is the order the system card
    /// shows them in.
    /// </summary>
    private SystemLineViewModel[]? _systemLines;

    /// <summary>시스템 카드 줄들.</summary>
    public IReadOnlyList<SystemLineViewModel> SystemLines => _systemLines ??= new[]
    {
        _cpuLine, _controlHzLine, _imu0Line, _imu1Line, _baroLine, _magLine, _gpsLine, _rcLine,
    };

    // ---- FC에 쓰는 IMU 선택(INS_USE/INS_USE2) ----
    // 두 토글은 FC 파라미터에 바로 쓴다 → 시동 여부와 묶이고, 써서 돌아온 값을 FC가 확인해 준다.

    internal const string InsUse = "INS_USE";
    internal const string InsUse2 = "INS_USE2";

    /// <summary>
    /// Initialised to null! and filled by the lazy getters below, which the constructor runs before
    /// anything else reads them.
    /// </summary>
    private ImuUseToggleViewModel _imu0Use = null!;
    private ImuUseToggleViewModel _imu1Use = null!;

    /// <summary>둘째 IMU의 가속도 값을 실제로 봤는지(imu1.acc_x).</summary>
    private bool _imu1ScaledSeen;

    /// <summary>
    /// Evaluated each time a tooltip or message is built, so the text follows the owner's current
    /// flash-save state.
    /// </summary>
    private string AutoSaveNote => Owner.IsFlashSaveNeeded
        ? "FC가 약 3초 뒤 플래시에 자동 저장합니다(연결 줄 '플래시 미저장'은 직접 저장하면 사라집니다)."
        : "FC가 플래시에 바로 기록합니다.";

    /// <summary>
    /// Both toggles share one callback; WriteImuUseAsync tells them apart by reference.
    /// </summary>
    public ImuUseToggleViewModel Imu0Use => _imu0Use ??= new ImuUseToggleViewModel(
        InsUse, "IMU0 사용 (INS_USE)", OnImuUseToggled);

    public ImuUseToggleViewModel Imu1Use => _imu1Use ??= new ImuUseToggleViewModel(
        InsUse2, "IMU1 사용 (INS_USE2)", OnImuUseToggled);

    /// <summary>
    /// Records that the second IMU's scaled accelerometer has been seen, which RefreshImuSelection
    /// requires before it looks up INS_USE2. Marking the Imu1 line dirty makes the next system-card
    /// pass re-run the IMU selection.
    /// </summary>
    private void SeeImu1Scaled()
    {
        if (_imu1ScaledSeen)
            return;

        _imu1ScaledSeen = true;
        _dirtyLines |= SystemDirty.Imu1;
    }

    /// <summary>IMU 선택의 현재 상태로 토글을 맞춘다 — 가용성(Visible)·시동 여부(Enabled)·표시 값.</summary>
    internal void RefreshImuSelection()
    {
        if (_disposed)
            return;

        // A toggle is visible only when its parameter was found. INS_USE2 is looked up only after
        // imu1.acc_x has arrived, so a board without a second IMU never shows the IMU1 toggle.
        bool connected = Owner.IsConnected;
        var parameter0 = connected ? Owner.FindParameter(InsUse) : null;
        var parameter1 = connected && _imu1ScaledSeen ? Owner.FindParameter(InsUse2) : null;

        ImuUseToggleViewModel toggle0 = Imu0Use; // INS_USE를 읽었을 때만 보인다
        ImuUseToggleViewModel toggle1 = Imu1Use; // 둘째 IMU 값을 봤고 INS_USE2를 읽었을 때만 보인다
        toggle0.IsVisible = parameter0 is not null;
        toggle1.IsVisible = parameter1 is not null;

        // A toggle whose write is in progress keeps its pending checked state instead of being
        // reset to the old parameter value. SetCheckedSilently presumably avoids re-entering the
        // toggle callback.
        if (!toggle0.IsWriting && parameter0 is not null)
            toggle0.SetCheckedSilently(parameter0.Value != 0);
        if (!toggle1.IsWriting && parameter1 is not null)
            toggle1.SetCheckedSilently(parameter1.Value != 0);

        bool armed = Owner.IsArmed;
        // A write on either toggle counts as busy, so both are disabled until that write finishes.
        bool busy = Owner.IsBusy || toggle0.IsWriting || toggle1.IsWriting;

        // Sets one toggle's enabled state and tooltip. The reason text has priority: armed first,
        // then "last one on", then the normal note.
        void Apply(ImuUseToggleViewModel toggle, bool isLast, string what)
        {
            toggle.IsEnabled = !armed && !busy && !isLast;
            string why = armed ? "시동 중에는 바꿀 수 없습니다."
                : isLast ? "IMU는 하나는 꼭 켜 두어야 합니다 — 다른 IMU를 먼저 켠 뒤 끄세요."
                : "시동 해제 중에만 바뀌고 바로 적용됩니다.";
            toggle.Tip = $"{what} 둘 다 켜면 각각 보정한 값을 평균합니다. {why} {AutoSaveNote}";
        }

        // 마지막 하나는 끄지 못한다(다른 쪽이 켜져 있을 때만). 보이지 않는 쪽은 꺼진 것으로 본다.
        bool lastOn = toggle0.IsChecked && (!toggle1.IsVisible || !toggle1.IsChecked);
        bool lastOff = toggle1.IsChecked && (!toggle0.IsVisible || !toggle0.IsChecked);
        // lastOn and lastOff are true when that toggle is the only checked visible one, and that
        // toggle is then disabled. For example, IMU0 checked with IMU1 visible and unchecked gives
        // lastOn true and lastOff false, so IMU0 cannot be turned off and IMU1 can be turned on.
        Apply(toggle0, lastOn, "INS_USE — IMU0(U401, FC 문구의 IMU1)을 자세 추정·제어에 씁니다.");
        Apply(toggle1, lastOff, "INS_USE2 — IMU1(U404, FC 문구의 IMU2)을 자세 추정·제어에 씁니다.");
    }

    /// <summary>
    /// Discards the returned task, so the write continues after the toggle callback returns.
    /// </summary>
    private void OnImuUseToggled(ImuUseToggleViewModel toggle, bool value) =>
        _ = WriteImuUseAsync(toggle, value);

    /// <summary>
    /// Rechecks the arm state and the "one IMU stays on" rule at write time, because the UI state
    /// may be stale. It marks the toggle as writing so RefreshImuSelection disables both toggles,
    /// awaits the owner's parameter write, then always clears the flag and resyncs in finally.
    /// </summary>
    private async Task WriteImuUseAsync(ImuUseToggleViewModel toggle, bool value)
    {
        string name = toggle.ParameterName;
        // The other toggle is found by comparing this toggle with Imu0Use.
        ImuUseToggleViewModel other = toggle == Imu0Use ? Imu1Use : Imu0Use;

        // 쓰기 직전의 시동 상태로 다시 확인한다.
        if (Owner.IsArmedNow)
        {
            ImuSelectionMessage = $"{name}: 시동 중에는 바꿀 수 없습니다.";
            RefreshImuSelection();
            return;
        }

        // 마지막 하나는 끄지 않는다.
        if (value == false && (!other.IsVisible || !other.IsChecked))
        {
            ImuSelectionMessage = "IMU는 하나는 꼭 켜 두어야 합니다.";
            RefreshImuSelection();
            return;
        }

        toggle.IsWriting = true;
        RefreshImuSelection();
        try
        {
            // A null result means the write succeeded; otherwise the returned text is shown as the
            // failure reason. The value is written as 1 or 0.
            string? failure = await Owner.WriteParameterValueAsync(name, value ? 1 : 0);
            ImuSelectionMessage = failure is null
                ? $"{name}를 {(value ? 1 : 0)}로 썼습니다(FC 확인). {AutoSaveNote}"
                : $"{name} 변경 실패: {failure}";
        }
        finally
        {
            toggle.IsWriting = false;
            RefreshImuSelection();
        }
    }

    /// <summary>끊기면 IMU 선택 상태와 문구를 지운다.</summary>
    private void ResetImuSelection()
    {
        // Clearing the seen flag hides the IMU1 toggle until the next imu1.acc_x sample after a
        // reconnect.
        _imu1ScaledSeen = false;
        ImuSelectionMessage = string.Empty;
    }

    // IMU 선택 쓰기 결과 문구.
    [ObservableProperty]
    private string _imuSelectionMessage = string.Empty;

    /// <summary>
    /// Changing this flag also updates the "show/hide passed" button text.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PassedPreflightToggleText))]
    private bool _showPassedPreflight;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PassedPreflightToggleText), nameof(HasPassedPreflight))]
    private int _passedPreflightCount;

    public bool HasPassedPreflight => PassedPreflightCount > 0;

    public string PassedPreflightToggleText => ShowPassedPreflight
        ? $"통과 {PassedPreflightCount}개 접기"
        : $"통과 {PassedPreflightCount}개 보기";

    [RelayCommand]
    private void TogglePassedPreflight() => ShowPassedPreflight = !ShowPassedPreflight;

    /// <summary>
    /// Pushes the flag to existing rows; rows added later receive it when RefreshPreflight creates
    /// them.
    /// </summary>
    partial void OnShowPassedPreflightChanged(bool value)
    {
        foreach (PreflightCheckRowViewModel row in PreflightChecks)
            row.ShowPassed = value;
    }

    // ---- 사전점검 표시줄 ----

    /// <summary>
    /// 시동·비행 판단을 대체하지 않는다 — GCS가 받은 값으로 알아낸 것만 알리고, 알 수 없는 것은 "확인 못 함"으로 둔다.
    /// </summary>
    public string PreflightOverallLabel => PreflightOverall switch
    {
        PreflightStatus.Ok => "문제 안 보임",
        PreflightStatus.Problem => "문제 있음",
        _ => "확인 못 함",
    };

    /// <summary>
    /// These three flags are raised together whenever PreflightOverall changes, through its
    /// NotifyPropertyChangedFor list.
    /// </summary>
    public bool IsPreflightOk => PreflightOverall == PreflightStatus.Ok;
    public bool IsPreflightProblem => PreflightOverall == PreflightStatus.Problem;
    public bool IsPreflightUnknown => PreflightOverall == PreflightStatus.Unknown;

    public static string PreflightHint =>
        "GCS가 받은 값만으로 판정합니다. ✓ 문제 안 보임 · ! 시동 거부·기능 불가 · — 값 없음(통과 아님). 시동 허용은 FC 사전점검이 정합니다.";

    public ObservableCollection<PreflightCheckRowViewModel> PreflightChecks { get; } = new();

    [ObservableProperty] private string _preflightSummary = string.Empty;
    [ObservableProperty] private string _preflightRevisionNotice = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPreflightOk), nameof(IsPreflightProblem), nameof(IsPreflightUnknown), nameof(PreflightOverallLabel), nameof(TopPreflightText))]
    private PreflightStatus _preflightOverall = PreflightStatus.Unknown;

    /// <summary>
    /// 탭이 보일 때만 사전점검을 다시 평가한다. 행은 카드가 펼쳐져 있을 때만 갱신하고,
    /// 전체 판정·요약은 항상 옮긴다.
    /// </summary>
    internal void RefreshPreflight()
    {
        // The whole evaluation is skipped while the tab should not update; CatchUpCards runs it
        // again when the tab becomes visible.
        if (!TabView.ShouldUpdate())
            return;

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The inputs are snapshots and lookups read from the owner. Every freshness test uses the
        // same now, and the telemetry lookup returns null for a missing row or one older than the
        // owner's stale threshold, so stale values are treated as absent.
        PreflightReport report = PreflightReadiness.Evaluate(new PreflightInputs
        {
            Now = now,
            IsConnected = Owner.IsConnected,
            LinkHealth = Owner.CurrentLinkHealth,
            IsArmed = Owner.IsArmed,
            ProtocolRevision = Owner.FirmwareProtocolRevision,
            HasParameters = Owner.HasParameters,
            Parameter = name => Owner.FindParameter(name)?.Value,
            Telemetry = channel =>
            {
                var row = Owner.FindTelemetryRow(channel);
                if (row is null || TelemetryFreshness.IsStale(row.ReceivedAt, now, Owner.TelemetryStaleAfter))
                    return null;
                return row.Value;
            },
            LatestPreArm = Owner.LatestPreArm,
            SystemStatus = Owner.IsConnected ? Owner.FpgaFc?.SystemStatus : null,
        });

        // Rows are updated in place by index and new ones appended, so existing row view models
        // keep their identity across evaluations.
        if (IsPreflightCardExpanded)
        {
            for (int i = 0; i < report.Checks.Count; i++)
            {
                if (i < PreflightChecks.Count)
                    PreflightChecks[i].Apply(report.Checks[i]);
                else
                    PreflightChecks.Add(new PreflightCheckRowViewModel(report.Checks[i]) { ShowPassed = ShowPassedPreflight });
            }

            // Counts the rows whose check passed, which drives the "show/hide passed" button.
            PassedPreflightCount = PreflightChecks.Count(r => r.IsOk);
        }

        // The overall verdict, summary and revision notice are copied even when the card is
        // collapsed, since the top bar uses them.
        PreflightOverall = report.Overall;
        PreflightSummary = report.Summary;
        PreflightRevisionNotice = report.RevisionNotice ?? string.Empty;
    }

    // ---- 접이식 HUD 상태줄 ----
    private const int StripRcCount = 8;
    /// <summary>
    /// Eight motor slots plus three PL servo chips give eleven output chips in total.
    /// </summary>
    private const int StripMotorSlots = 8;
    private const int StripPlServoCount = 3;

    /// <summary>
    /// long.MinValue is the code StripText uses for "—", so the initial keys match the initial "—"
    /// texts and a first hidden pass changes nothing.
    /// </summary>
    private long _stripRollKey = long.MinValue, _stripPitchKey = long.MinValue, _stripYawKey = long.MinValue;
    private long _stripAltitudeKey = long.MinValue, _stripVoltageKey = long.MinValue;

    [ObservableProperty] private string _stripRollText = "—";
    [ObservableProperty] private string _stripPitchText = "—";
    [ObservableProperty] private string _stripYawText = "—";
    [ObservableProperty] private string _stripAltitudeText = "—";
    [ObservableProperty] private string _stripVoltageText = "—";
    [ObservableProperty] private string _stripGpsText = "—";

    public IReadOnlyList<StripChannelViewModel> StripRcChannels { get; } = CreateRcChips();
    public IReadOnlyList<StripChannelViewModel> StripOutputChannels { get; } = CreateOutputChips();

    /// <summary>
    /// -1 matches no real slot count, so the first RefreshStripOutputSlots always applies.
    /// </summary>
    private int _stripMotorCount = -1;

    /// <summary>
    /// 끄기(false)·자동(null)·켜기(true).
    /// 눈 버튼은 끄거나 켜고, "전체 기본값으로 초기화"만 자동(null)으로 되돌린다.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsStripAttitudeHidden), nameof(IsStripAttitudeAuto))]
    private bool? _stripAttitudeShown;
    /// <summary>
    /// Each strip group flag is three-state like the attitude flag above, and its two derived flags
    /// are raised with it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsStripBasicsHidden), nameof(IsStripBasicsAuto))]
    private bool? _stripBasicsShown;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsStripRcHidden), nameof(IsStripRcAuto))]
    private bool? _stripRcShown;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsStripOutputHidden), nameof(IsStripOutputAuto))]
    private bool? _stripOutputShown;

    public bool IsStripAttitudeHidden => StripAttitudeShown == false;
    public bool IsStripAttitudeAuto => StripAttitudeShown is null;
    public bool IsStripBasicsHidden => StripBasicsShown == false;
    public bool IsStripBasicsAuto => StripBasicsShown is null;
    public bool IsStripRcHidden => StripRcShown == false;
    public bool IsStripRcAuto => StripRcShown is null;
    public bool IsStripOutputHidden => StripOutputShown == false;
    public bool IsStripOutputAuto => StripOutputShown is null;

    /// <summary>눈 버튼 — 그룹을 끄거나 켜고 설정에 저장한다.</summary>
    public void SetStripGroupVisible(StatusStripGroup group, bool visible)
    {
        // Unknown groups leave every flag unchanged, but the settings are still saved.
        switch (group)
        {
            case StatusStripGroup.Attitude: StripAttitudeShown = visible; break;
            case StatusStripGroup.Basics: StripBasicsShown = visible; break;
            case StatusStripGroup.RcInput: StripRcShown = visible; break;
            case StatusStripGroup.ServoOutput: StripOutputShown = visible; break;
        }

        // Each eye-button press is saved at once.
        SaveStripVisibility();
    }

    [RelayCommand]
    private void ResetStripGroups()
    {
        // 전부 자동으로 되돌린다. 메뉴 명칭 "전체 기본값으로 초기화"와 맞춘다.
        StripAttitudeShown = null;
        StripBasicsShown = null;
        StripRcShown = null;
        StripOutputShown = null;
        SaveStripVisibility();
    }

    private void SaveStripVisibility()
    {
        // When every group is automatic, null is stored instead of a settings object.
        bool allDefault = StripAttitudeShown is null && StripBasicsShown is null
            && StripRcShown is null && StripOutputShown is null;
        StatusStripSettings? next = allDefault ? null : new StatusStripSettings
        {
            Attitude = StripAttitudeShown,
            Basics = StripBasicsShown,
            RcInput = StripRcShown,
            ServoOutput = StripOutputShown,
        };

        // If the owner has no settings object, nothing is saved.
        Owner.Settings?.Update(settings => settings with { StatusStrip = next });
    }

    /// <summary>저장된 그룹 표시 상태를 읽어 온다(읽기만, 저장하지 않는다).</summary>
    private void LoadStripVisibility()
    {
        // Only reads; it runs from the constructor and never writes back. With no saved strip
        // section, every group stays automatic (null).
        var next = Owner.Settings?.Load().StatusStrip;
        if (next is null)
            return;

        StripAttitudeShown = next.Attitude;
        StripBasicsShown = next.Basics;
        StripRcShown = next.RcInput;
        StripOutputShown = next.ServoOutput;
    }

    [ObservableProperty] private bool _isNarrow;

    [ObservableProperty] private bool _isAttitudeStale;
    [ObservableProperty] private bool _isAltitudeStale;
    [ObservableProperty] private bool _isSpeedStale;
    [ObservableProperty] private bool _isClimbRateStale;

    /// <summary>고도 타일 밝기 — 연결돼 있고 고도 행이 오래되지 않았을 때.</summary>
    public bool IsAltitudeTileLive => IsConnected && !IsAltitudeStale;

    public bool IsSpeedTileLive => IsConnected && !IsSpeedStale;

    /// <summary>배터리 전압 칩 밝기 — 값이 있고 배터리가 달려 있을 때.</summary>
    public bool IsVoltageTileLive => BatteryVoltageValueText != "—" && !IsBatteryNotConnected;

    /// <summary>GPS 칩 밝기 — 위성 수를 보여 줄 수 있을 때.</summary>
    public bool IsGpsTileLive => GpsSatellitesValueText != "—";

    /// <summary>
    /// Cached event args so the override below does not allocate on every change.
    /// </summary>
    private static readonly PropertyChangedEventArgs IsAltitudeTileLiveChanged = new(nameof(IsAltitudeTileLive));
    private static readonly PropertyChangedEventArgs IsSpeedTileLiveChanged = new(nameof(IsSpeedTileLive));
    private static readonly PropertyChangedEventArgs IsVoltageTileLiveChanged = new(nameof(IsVoltageTileLive));
    private static readonly PropertyChangedEventArgs IsGpsTileLiveChanged = new(nameof(IsGpsTileLive));

    // ---- Status strip computed ----

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call comes first so the original change is delivered before the derived tile
        // flags. The recursive calls carry tile names that match no case here, so they do not
        // loop.
        base.OnPropertyChanged(e);

        switch (e.PropertyName)
        {
            case nameof(IsConnected):
                // 링크가 끊기거나 붙으면 고도·속도 타일이 밝기 경계를 같이 넘는다.
                OnPropertyChanged(IsAltitudeTileLiveChanged);
                OnPropertyChanged(IsSpeedTileLiveChanged);
                break;

            case nameof(IsAltitudeStale):
                OnPropertyChanged(IsAltitudeTileLiveChanged);
                break;

            case nameof(IsSpeedStale):
                OnPropertyChanged(IsSpeedTileLiveChanged);
                break;

            case nameof(BatteryVoltageValueText):
                OnPropertyChanged(IsVoltageTileLiveChanged);
                break;

            case nameof(GpsSatellitesValueText):
                OnPropertyChanged(IsGpsTileLiveChanged);
                break;
        }
    }

    /// <summary>
    /// True only with a link and a battery report of Low or Critical.
    /// </summary>
    public bool IsTopBatteryLow
        => IsConnected && _battery.Condition is BatteryCondition.Low or BatteryCondition.Critical;

    public string TopPreflightText => PreflightOverall switch
    {
        PreflightStatus.Ok => "점검 OK",
        PreflightStatus.Problem => "점검 문제",
        _ => "점검 ?",
    };

    /// <summary>
    /// 상태줄 값 — 텔레메트리 수신 때가 아니라 HUD 신선도 갱신(RefreshHudStaleness) 때 다시 계산한다.
    /// 값이 같은 눈금이면 글자를 다시 넣지 않는다(StripText).
    /// </summary>
    internal void RefreshStatusStrip()
    {
        if (_disposed)
            return;

        // Reads the current HUD values and staleness flags; each text is assigned only when
        // StripText reports a new display step.
        bool linked = IsConnected;
        bool attitudeLive = linked && !IsAttitudeStale;
        bool altitudeLive = linked && !IsAltitudeStale;

        // 빈 상태는 빈 글자가 아니라 "—".
        var volts = _battery.Volts;
        // Volts are shown only when the report has them and either the FC system status or the
        // bat.voltage row is still fresh.
        bool voltageAvailable = linked && volts is not null
            && (FcSystemStatus.Fresh(Owner.FpgaFc?.SystemStatus, DateTimeOffset.UtcNow) is not null
                || IsRowFresh("bat.voltage"));
        bool gpsRecent = linked && IsRowFresh("gps.fix");

        string? text = StripText(ref _stripRollKey, attitudeLive, Roll, 10, "0.0°");
        if (text is not null) StripRollText = text;
        text = StripText(ref _stripPitchKey, attitudeLive, Pitch, 10, "0.0°");
        if (text is not null) StripPitchText = text;
        text = StripText(ref _stripYawKey, attitudeLive, Yaw, 10, "0.0°");
        if (text is not null) StripYawText = text;
        text = StripText(ref _stripAltitudeKey, altitudeLive, Altitude, 10, "0.0' m'");
        if (text is not null) StripAltitudeText = text;
        if (linked && IsBatteryNotConnected)
        {
            // 배터리를 달지 않은 상태는 "배터리 없음" — 값이 늦게 도착해도 이 문구를 유지한다.
            if (_stripVoltageKey != long.MaxValue)
            {
                // long.MaxValue marks "no battery". StripText never produces that code from a real
                // value, so the next real value or hidden state replaces the text.
                _stripVoltageKey = long.MaxValue;
                StripVoltageText = "배터리 없음";
            }
        }
        else
        {
            text = StripText(ref _stripVoltageKey, voltageAvailable, volts ?? double.NaN, 100, "0.00' V'");
            if (text is not null) StripVoltageText = text;
        }
        // The GPS text reuses the card summary while the gps.fix row is fresh.
        StripGpsText = gpsRecent ? GpsStatusText : "—";
        RefreshStripChannels(linked);
    }

    /// <summary>채널 행이 있고 오래되지 않았는지.</summary>
    private bool IsRowFresh(string channel)
    {
        var row = Owner.FindTelemetryRow(channel);
        return row is not null && !row.IsStale;
    }

    /// <summary>
    /// 눈금 단위(각도 0.1 도·고도 0.1 m·전압 0.01 V)라 같은 눈금이면 글자가 같다 — 그때는 null(칸 유지)로 건너뛴다.
    /// 보이지 않으면 "—".
    /// </summary>
    internal static string? StripText(ref long key, bool show, double value, double scale, string format)
    {
        // The value is scaled and rounded away from zero to an integer step code, e.g. 12.34 at
        // scale 10 becomes 123 and shows "12.3°", and 12.35 becomes 124. A hidden or non-finite
        // value gives long.MinValue and "—", and a code equal to the stored key returns null so
        // the caller keeps the current text.
        long code = show && double.IsFinite(value) ? (long)Math.Round(value * scale, MidpointRounding.AwayFromZero) : long.MinValue;
        if (code == key)
            return null;
        key = code;
        return code == long.MinValue ? "—" : (code / scale).ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The output slots are fixed first so the loop below knows which chips are shown.
    /// </summary>
    private void RefreshStripChannels(bool connected)
    {
        RefreshStripOutputSlots();

        for (int i = 0; i < StripRcChannels.Count; i++)
        {
            var chip = StripRcChannels[i];
            double? value = FreshValue(connected, chip.Channel);
            // Stale or missing RC rows give null. The no-signal flag is decided by RadioLayout for
            // each fresh value.
            chip.Set(value, value is { } v && RadioLayout.IsNoSignal(v));
        }

        for (int i = 0; i < StripOutputChannels.Count; i++)
        {
            var chip = StripOutputChannels[i];
            // 숨김 칸(모터 수보다 뒤)은 값을 담지 않는다 — 지난 기체 값이 남지 않게.
            double? value = chip.IsShown ? FreshValue(connected, chip.Channel) : null;
            // Output chips never get the no-signal flag.
            chip.Set(value, false);
        }
    }

    private double? FreshValue(bool connected, string channel)
        => connected && Owner.FindTelemetryRow(channel) is { IsStale: false } row ? row.Value : null;

    private void RefreshStripOutputSlots()
    {
        // A zero or negative motor count shows all eight motor dots; otherwise the count is capped
        // at eight, e.g. 4 shows four dots and 12 shows eight.
        int motorCount = Owner.Outputs.CurrentLayout.MotorCount;
        int dots = motorCount > 0 ? Math.Min(motorCount, StripMotorSlots) : StripMotorSlots;

        if (dots == _stripMotorCount)
            return;

        _stripMotorCount = dots;
        // Only the eight motor slots are toggled; the three PL servo chips are not changed here.
        for (int i = 0; i < StripMotorSlots; i++)
            StripOutputChannels[i].IsShown = i < dots;
    }

    private void OnOutputsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // 배선 모델이 바뀌면 모터 칸 수를 새 기체로 다시 잡는다.
        if (e.PropertyName == nameof(OutputsViewModel.CurrentLayout))
            RefreshStatusStrip();
    }

    /// <summary>
    /// Makes chips 1 to 8 reading rc.ch1 to rc.ch8; the last constructor argument is true for chips
    /// 1 and 5.
    /// </summary>
    private static StripChannelViewModel[] CreateRcChips()
    {
        var chips = new StripChannelViewModel[StripRcCount];
        for (int i = 0; i < chips.Length; i++)
        {
            string number = (i + 1).ToString(CultureInfo.InvariantCulture);
            chips[i] = new StripChannelViewModel(number, $"rc.ch{number}", $"RC {number} 입력", i % 4 == 0);
        }

        return chips;
    }

    /// <summary>
    /// Slots 0 to 7 are numbered 1 to 8 and slots 8 to 10 are labelled P1 to P3, all reading
    /// servo.out1 to servo.out11. For example, i = 9 gives label "P2", channel servo.out10 and the
    /// description "PL 서보 2 출력". The last argument is true for chips 1, 5 and P1.
    /// </summary>
    private static StripChannelViewModel[] CreateOutputChips()
    {
        var chips = new StripChannelViewModel[StripMotorSlots + StripPlServoCount];
        for (int i = 0; i < chips.Length; i++)
        {
            string number = (i + 1).ToString(CultureInfo.InvariantCulture);
            bool plSlot = i >= StripMotorSlots;
            string label = plSlot ? "P" + (i - StripMotorSlots + 1) : number;
            chips[i] = new StripChannelViewModel(
                label,
                $"servo.out{number}",
                plSlot ? "PL 서보 " + label[1..] + " 출력" : "출력 " + number,
                plSlot ? i == StripMotorSlots : i % 4 == 0);
        }

        return chips;
    }

    /// <summary>시스템 측정값을 기록하고 바뀐 줄을 표시한다. 시스템 채널이 아니면 false.</summary>
    private bool RecordSystemSample(TelemetrySample sample)
    {
        // Values are rounded before comparison (temperatures to 0.1, baro temperature to whole
        // degrees, field to 0.01), so jitter below one display step does not mark a line dirty.
        double value = sample.Value;

        switch (sample.Channel)
        {
            case "sys.cpu":
                Set(ref _cpu, value, SystemDirty.Cpu); break;

            case "sys.ctrl_hz":
                Set(ref _ctrlHz, value, SystemDirty.Control); break;
            case "sys.ctrl_us":
                Set(ref _ctrlUs, value, SystemDirty.Control); break;
            case "sys.ctrl_usmax":
                Set(ref _ctrlUsMax, value, SystemDirty.Control); break;

            case "sys.imu_shz":
                Set(ref _imuShz, value, SystemDirty.Imu0); break;
            case "sys.imu_lost":
                // The lost-count tracker is updated before the value is stored, so a change in
                // warning state dirties the line even if the count itself is unchanged.
                TrackLost(_imuLostTracker, value, SystemDirty.Imu0); Set(ref _imuLost, value, SystemDirty.Imu0); break;
            case "temp.imu":
                Set(ref _imuTemp, Math.Round(value, 1), SystemDirty.Imu0); break;
            case "sys.imu1_shz":
                SeeImu1(); Set(ref _imu1Shz, value, SystemDirty.Imu1); break;
            case "sys.imu1_lost":
                SeeImu1(); TrackLost(_imu1LostTracker, value, SystemDirty.Imu1); Set(ref _imu1Lost, value, SystemDirty.Imu1); break;
            case "imu1.temp":
                SeeImu1(); Set(ref _imu1Temp, Math.Round(value, 1), SystemDirty.Imu1); break;
            case "imu1.acc_x":
                // imu1.acc_x stores no value; it only marks the second IMU as present and enables
                // the INS_USE2 lookup.
                SeeImu1(); SeeImu1Scaled(); break;
            case "sys.cpu_temp":
                Set(ref _cpuTemp, Math.Round(value, 1), SystemDirty.CpuTemp); break;

            case "baro.press":
                Set(ref _baroPress, Math.Round(value, 1), SystemDirty.Baro); break;
            case "temp.baro":
                Set(ref _baroTemp, Math.Round(value), SystemDirty.Baro); break;

            case "mag.field":
                Set(ref _magGauss, Math.Round(value, 2), SystemDirty.Mag); break;
            case "temp.mag":
                Set(ref _magTemp, Math.Round(value, 1), SystemDirty.Mag); break;
            case "att.yaw":
                // The yaw sample is stored as the magnetometer line's heading in the form
                // SystemCardFormat.Heading returns.
                Set(ref _heading, SystemCardFormat.Heading(value), SystemDirty.Mag); break;

            // GPS·배터리 값은 카드를 그릴 때 채널 행에서 직접 읽는다 — 여기서는 줄만 표시한다.
            case "gps.fix" or "gps.sats":
                // GPS and battery samples only mark their line dirty, because their values are
                // read from the fresh channel rows when the card is drawn.
                _dirtyLines |= SystemDirty.Gps; break;
            case "bat.voltage" or "bat.current" or "bat.remaining":
                _dirtyLines |= SystemDirty.Battery; break;

            // Any other channel is ignored and reported as not a system channel.
            default:
                return false;
        }

        return true;
    }

    /// <summary>값이 바뀐 때만 기록하고 그 줄을 다시 그릴 대상으로 표시한다.</summary>
    private void Set(ref double? field, double value, SystemDirty line)
    {
        // A null field never equals a value, so the first sample is always stored; NaN never
        // equals itself, so a NaN sample marks the line dirty every time.
        if (field == value)
            return;

        field = value;
        _dirtyLines |= line;
    }

    /// <summary>
    /// Marks the line only when the tracker's warning state flips, not on every new count.
    /// </summary>
    private void TrackLost(ImuLostTracker tracker, double value, SystemDirty line)
    {
        bool before = tracker.IsWarning;

        if (tracker.Update(value) != before)
            _dirtyLines |= line;
    }

    private void SeeImu1()
    {
        if (_imu1Seen)
            return;

        _imu1Seen = true; // 둘째 줄의 보임은 처음 받을 때만 고친다
        _dirtyLines |= SystemDirty.Imu1;
    }

    /// <summary>보고서가 가른 배터리 상태 — HUD 칩과 배터리 카드(ApplyBatteryCard)가 함께 쓴다.</summary>
    private BatteryReport _battery = BatteryReadout.Evaluate(new BatteryInputs());

    /// <summary>FC가 센서 비트를 알려 주지 않을 때의 안내.</summary>
    [ObservableProperty] private string _sensorBitsNotice = string.Empty;
    /// <summary>
    /// Battery card texts are copied from the stored report by ApplyBatteryCard.
    /// </summary>
    [ObservableProperty] private string _batteryPerCellText = "—";
    [ObservableProperty] private string _batteryHintText = string.Empty;
    [ObservableProperty] private bool _isBatteryWarning;
    [ObservableProperty] private string _batteryEmptyText = "배터리 값 없음";

    /// <summary>다시 그려야 할 시스템 카드 줄.</summary>
    private SystemDirty _dirtyLines = SystemDirty.All;
    /// <summary>
    /// Compared by reference with the owner's current status object to notice a new status report
    /// without comparing its contents.
    /// </summary>
    private FcSystemStatus? _lastSystemStatus;
    private bool _lastSystemStatusFresh;

    /// <summary>
    /// One bit per card line, so several changes between refreshes combine into one redraw; All
    /// sets every bit.
    /// </summary>
    [Flags]
    private enum SystemDirty
    {
        None = 0,
        Cpu = 1,
        Control = 2,
        Imu0 = 4,
        Imu1 = 8,
        Baro = 16,
        Mag = 32,
        Gps = 64,
        Battery = 128,
        CpuTemp = 256,
        All = ~0,
    }

    /// <summary>
    /// 변한 줄만 다시 그린다. 센서 상태 비트나 그 신선도가 바뀌면 비트에 기대는 줄을 모두 다시 그린다.
    /// 카드가 보이지 않으면 배터리 판정만 갱신한다. force=true면 모든 줄을 다시 그린다.
    /// </summary>
    internal void RefreshSystemCards(bool force = false)
    {
        // Builds the dirty set from recorded changes or from everything when forced, and adds
        // every status-bit line when the status object or its freshness changes. It clears the
        // flags, then draws either the disconnected state or each dirty line, using fresh-row
        // checks for values and status bits for the dots.
        if (_disposed)
            return;

        DateTimeOffset now = DateTimeOffset.UtcNow;
        var status = Owner.IsConnected ? Owner.FpgaFc?.SystemStatus : null;
        // Fresh returns null when there is no status or it is too old, and every dot below then
        // reads as unknown.
        var bits = FcSystemStatus.Fresh(status, now); // null = 없음·오래됨
        bool bitsFresh = bits is not null;

        SystemDirty dirty = force ? SystemDirty.All : _dirtyLines;

        // 상태 비트·신선 여부가 바뀌면 센서 비트에 기대는 줄을 다시 계산한다.
        if (!ReferenceEquals(status, _lastSystemStatus) || bitsFresh != _lastSystemStatusFresh)
            dirty |= SystemDirty.Control | SystemDirty.Imu0 | SystemDirty.Baro | SystemDirty.Mag
                | SystemDirty.Gps | SystemDirty.Battery;

        // Nothing changed since the last pass, so nothing is redrawn or evaluated.
        if (dirty == SystemDirty.None)
            return;

        // The flags are cleared before drawing. If the card is hidden, the non-battery flags are
        // dropped below and lost, so CatchUpCards forces a full redraw later.
        _dirtyLines = SystemDirty.None;
        _lastSystemStatus = status;
        _lastSystemStatusFresh = bitsFresh;

        bool expanded = IsCardLive(IsSystemCardExpanded);
        // Without a link, only a visible card is blanked; the battery report is still reset to the
        // empty evaluation so the HUD chip and top bar follow.
        if (!Owner.IsConnected)
        {
            // 보이는 카드만 꺼진 상태로 그린다 — 닫힌 카드는 다음에 열 때 다시 그린다.
            if (expanded)
            {
                foreach (SystemLineViewModel line in SystemLines)
                    line.Apply("—", FcSensorState.Unknown, line.HasDot, false, null, false);
                _imu1Line.IsVisible = false;
                RefreshImuSelection(); // 연결이 끊기면 선택 토글이 가용성을 잃는다
            }

            SensorBitsNotice = string.Empty;
            ApplyBattery(BatteryReadout.Evaluate(new BatteryInputs()));
            return;
        }

        // null = FC가 센서 비트를 알려 주지 않는다 → 점을 판정하지 않는다.
        FcSystemStatus? bits2 = bitsFresh && bits!.SensorBitsKnown ? bits : null;

        FcSensorState State(FcSensor sensor) => bits2?.StateOf(sensor) ?? FcSensorState.Unknown;

        // A hidden or collapsed card keeps only the battery bit, because the battery verdict feeds
        // the HUD chip and top bar.
        if (!expanded)
            dirty &= SystemDirty.Battery;

        // The Cpu and CpuTemp bits share one line. The severity from CpuTemperatureLevel (1 or 2)
        // picks the warning or critical colour flag.
        if ((dirty & SystemDirty.Cpu) != 0 || (dirty & SystemDirty.CpuTemp) != 0)
        {
            // 이용률과 온도는 각자 채널이 신선할 때만 보인다. 온도 단계: 1 = 노란색, 2 = 빨간색.
            double? cpuTemp = IsRowFresh("sys.cpu_temp") ? _cpuTemp : null;
            double? cpu = IsRowFresh("sys.cpu") ? _cpu : null;
            int cpuSeverity = SystemCardFormat.CpuTemperatureLevel(cpuTemp);
            _cpuLine.Apply(SystemCardFormat.CpuWithTemperature(cpu, cpuTemp), FcSensorState.Unknown, false, cpuSeverity == 1, null, cpuSeverity == 2);
        }
        if ((dirty & SystemDirty.Control) != 0)
            _controlHzLine.Apply(SystemCardFormat.ControlLoop(_ctrlHz, _ctrlUs, _ctrlUsMax), State(FcSensor.Ahrs), true, false, null, false);
        if ((dirty & SystemDirty.Imu0) != 0)
        {
            var gyro = State(FcSensor.Gyro);
            var accel = State(FcSensor.Accel);
            _imu0Line.Apply(SystemCardFormat.Imu(_imuShz, _imuLost, _imuTemp), SystemCardFormat.Combine(gyro, accel), true, _imuLostTracker.IsWarning, SystemCardFormat.ImuDotDetail(gyro, accel), false);
        }
        if ((dirty & SystemDirty.Imu1) != 0)
        {
            // 둘째 줄은 값을 받았을 때만 보이고 상태 점을 붙이지 않는다.
            _imu1Line.Apply(SystemCardFormat.Imu(_imu1Shz, _imu1Lost, _imu1Temp), FcSensorState.Unknown, false, _imu1LostTracker.IsWarning, null, false);
            _imu1Line.IsVisible = _imu1Seen;
        }
        // Any IMU line redraw re-runs the toggle logic, so a newly seen second IMU can make the
        // INS_USE2 toggle appear.
        if ((dirty & (SystemDirty.Imu0 | SystemDirty.Imu1)) != 0)
            RefreshImuSelection();
        // 기압계·지자기 — 값이 끊기면 마지막 값을 지운다. 한쪽만 오래되어도 다른 쪽은 남긴다.
        if ((dirty & SystemDirty.Baro) != 0)
        {
            var baro = State(FcSensor.Baro);
            bool baroFresh = IsRowFresh("baro.press");
            // Pressure and temperature are dropped together when the baro.press row goes stale,
            // while the status dot still shows.
            _baroLine.Apply(SystemCardFormat.Baro(baroFresh ? _baroPress : null, baroFresh ? _baroTemp : null, baro), baro, true, false, null, false);
        }
        if ((dirty & SystemDirty.Mag) != 0)
        {
            var mag = State(FcSensor.Mag);
            bool magFresh = IsRowFresh("mag.field");
            // Field strength, heading and magnetometer temperature each depend on the freshness of
            // their own row, so one stale source does not clear the others.
            _magLine.Apply(SystemCardFormat.Mag(magFresh ? _magGauss : null, mag, IsRowFresh("att.yaw") ? _heading : null, IsRowFresh("temp.mag") ? _magTemp : null), mag, true, false, null, false);
        }
        if ((dirty & SystemDirty.Gps) != 0)
        {
            var gps = State(FcSensor.Gps);
            bool gpsFresh = IsRowFresh("gps.fix");
            // Uses the overload without a link check, since this branch only runs while connected.
            _gpsLine.Apply(SystemCardFormat.Gps(gpsFresh ? FreshValue("gps.fix") : null, gpsFresh ? FreshValue("gps.sats") : null, gps), gps, true, false, null, false);

            // The RC line redraws under the Gps bit, so it follows status-bit changes the same
            // way.
            var rc = State(FcSensor.RcReceiver);
            _rcLine.Apply(SystemCardFormat.Rc(rc), rc, true, false, null, false);
        }
        if ((dirty & SystemDirty.Battery) != 0)
        {
            // The notice appears only when the status is fresh but reports no usable sensor bits.
            SensorBitsNotice = bitsFresh && !bits!.SensorBitsKnown
                ? "펌웨어가 센서 상태를 알려 주지 않습니다(SYS_STATUS 센서 비트가 모두 0xFFFFFFFF) — 상태 점을 판정하지 않습니다."
                : string.Empty;

            // Volts, amps and remaining come from fresh rows only. The cell count and thresholds
            // are null until parameters are read, and BatteryReadout decides what that means.
            ApplyBattery(BatteryReadout.Evaluate(new BatteryInputs
            {
                SystemStatus = bits,
                ChannelVolts = FreshValue("bat.voltage"),
                ChannelAmps = FreshValue("bat.current"),
                ChannelRemaining = FreshValue("bat.remaining"),
                Cells = Owner.FindParameter("BATT_CELLS")?.Value,
                LowVolts = Owner.FindParameter("BATT_LOW_VOLT")?.Value,
                CriticalVolts = Owner.FindParameter("BATT_CRT_VOLT")?.Value,
            }));
        }
    }

    private double? FreshValue(string channel)
        => Owner.FindTelemetryRow(channel) is { IsStale: false } row ? row.Value : null;

    /// <summary>
    /// 배터리 보고서를 보관하고, 전압이나 상태가 바뀌면 HUD 칩을 알린다. 카드가 보이면 카드도 다시 그린다.
    /// </summary>
    private void ApplyBattery(BatteryReport report)
    {
        // Only a change in volts or condition raises the chip and top-bar properties; other report
        // fields reach the card alone.
        bool conditionChanged = report.Volts != _battery.Volts || report.Condition != _battery.Condition;
        _battery = report;
        if (conditionChanged)
        {
            OnPropertyChanged(nameof(IsBatteryNotConnected));
            OnPropertyChanged(nameof(BatteryVoltageValueText));
            OnPropertyChanged(nameof(IsTopBatteryLow));
        }

        // 값 줄은 카드가 보이는 동안만 다시 그린다.
        if (IsCardLive(IsBatteryCardExpanded))
            ApplyBatteryCard();
    }

    /// <summary>경고 배지(IsBatteryWarning)는 보고서가 만든 판정이다.</summary>
    private void ApplyBatteryCard()
    {
        // Copies the whole report into the card properties. The empty-state text is chosen from
        // the condition.
        var report = _battery;
        HasBatteryMonitor = report.HasMonitor;
        BatteryVoltageText = report.VoltageText;
        BatteryPerCellText = report.PerCellText;
        BatteryCurrentText = report.CurrentText;
        BatteryRemainingText = report.RemainingText;
        BatteryStatusText = report.StatusText;
        BatteryHintText = report.Hint;
        IsBatteryWarning = report.IsWarning;
        BatteryEmptyText = report.Condition switch
        {
            BatteryCondition.NoMonitor => "배터리 모니터 없음",
            BatteryCondition.NotConnected => "배터리 없음 · USB 전원",
            _ => "배터리 값 없음",
        };
    }

    /// <summary>끊김 — 측정값·IMU 선택을 지우고 카드를 다시 그린다.</summary>
    private void ResetSystemCards()
    {
        // Clears every recorded value and both lost trackers, so nothing from the previous vehicle
        // survives a reconnect.
        _cpu = _ctrlHz = _ctrlUs = _ctrlUsMax = null;
        _imuShz = _imuLost = _imuTemp = null;
        _imu1Shz = _imu1Lost = _imu1Temp = null;
        _imuLostTracker.Reset(); _imu1LostTracker.Reset(); _imu1Seen = false;
        ResetImuSelection(); // 끊김 전 기체의 값으로 선택을 누르게 두지 않는다
        _cpuTemp = _baroPress = _baroTemp = _magGauss = null;
        _heading = _magTemp = null;
        _lastSystemStatus = null;
        _lastSystemStatusFresh = false;
        // Leftover flags are dropped because the forced refresh that follows redraws everything.
        _dirtyLines = SystemDirty.None;
        RefreshSystemCards(force: true);
    }
}
