/*
 * Works out a fixed, ordered list of preflight checks from one PreflightInputs snapshot, plus an
 * overall status, a count summary and an optional protocol-revision notice. Evaluate first derives
 * shared readings once: a fresh SYS_STATUS view, the recent PreArm text, a GPS reading, whether a
 * position is present, and the compass heading state. It hands those readings to several checks,
 * so, for example, the mode-slot check reuses the GPS, position and compass results. When there is
 * no data, most checks return Unknown rather than Problem. Overall, any Problem outranks any
 * Unknown, which outranks Ok.
 */
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;
using Fenbetix.Core.Radio;

namespace Fenbetix.Core.Setup;

/// <summary>
/// 비행 준비 상태판(PreflightPanel)의 판정. 들어온 것으로만 판단하고 값을 내지 않습니다.
///
/// **판정은 FC의 이 순간 상태를 말하고 시동 가부를 보장하지 않는다.**
/// 여기서 ✅ ok는 "xgcs가 들은 값이 준비됨"이지 "시동됨"이 아니다.
///
/// 항목과 재료(들어온 것으로만 판단):
/// - 링크: 상태바가 말하는 그대로(LinkHealth Good/Warning/Lost)
/// - 규약 판: AUTOPILOT_VERSION, 없으면 판단하지 않음
/// - 파라미터: 읽음 여부
/// - FC 사전점검 메시지: SYS_STATUS 사전점검 비트, 최근 10초의 PreArm STATUSTEXT, 둘 다 없으면 판단하지 않음
/// - RC 수신: SYS_STATUS RC receiver 비트(+ RC_CHANNELS 값)
/// - 가속도 보정: "accel not calibrated" STATUSTEXT, 없으면 SYS_STATUS 가속도 비트
/// - 나침반: COMPASS_USE + COMPASS_OFS_* 3개 맞물림
/// - GPS fix: GPS_RAW_INT(과 SYS_STATUS의 GPS 비트)
/// - 위치 추정: LOCAL_POSITION_NED 유무
/// - 모드 스위치 슬롯: FLTMODE_CH 맞물림, 그리고 **규약 판 3**일 때만 판정
/// - 배터리 전압: BatteryReadout 판정을 항목 모양으로 옮김
/// </summary>
public static class PreflightReadiness
{
    /// <summary>
    /// ArduPilot의 사전점검 STATUSTEXT 접두.
    /// </summary>
    public const string PreArmPrefix = "PreArm:";

    /// <summary>
    /// 수평(가속도) 보정이 안 됐음을 알리는 STATUSTEXT 문구.
    /// </summary>
    public const string AccelNotCalibratedText = "accel not calibrated";

    // 항목 id(목록의 순서와 맞춥니다).
    public const string LinkId = "link";
    /// <summary>
    /// Each id below must also appear in Titles, because Make looks up the title by id.
    /// </summary>
    public const string RevisionId = "revision";
    public const string ParametersId = "params";
    public const string PreArmId = "prearm";
    public const string RcId = "rc";
    public const string AccelId = "accel";
    public const string CompassId = "compass";
    public const string GpsId = "gps";
    public const string PositionId = "position";
    public const string ModeSlotId = "modeSlot";
    public const string BatteryId = "battery";

    /// <summary>
    /// FC 사전점검 문장을 최근 것으로 치는 기간. 넘으면 받지 않은 것으로 봅니다.
    /// </summary>
    public static readonly TimeSpan PreArmWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The order here sets the display order in the disconnected case, and it should match the
    /// order of the checks array built in Evaluate.
    /// </summary>
    private static readonly (string id, string title)[] Titles =
    {
        (LinkId, "링크"),
        (RevisionId, "규약 판"),
        (ParametersId, "파라미터"),
        (PreArmId, "FC 사전점검 메시지"),
        (RcId, "RC 수신"),
        (AccelId, "수평(가속도) 보정"),
        (CompassId, "나침반"),
        (GpsId, "GPS fix"),
        (PositionId, "위치 추정"),
        (ModeSlotId, "모드 스위치 슬롯"),
        (BatteryId, "배터리 전압"),
    };

    /// <summary>
    /// Linear search by id. An id missing from Titles yields the default tuple, so its title would
    /// be null.
    /// </summary>
    private static string TitleOf(string id) => Array.Find(Titles, t => t.id == id).title;

    private static PreflightCheck Make(string id, PreflightStatus status, string reason) =>
        new(id, TitleOf(id), status, reason);

    /// <summary>
    /// 상태판 제목 옆 표시 — 판정의 전제가 된 규약 판을 숨기지 않습니다.
    /// 판 3 계열이면 null(표시 없음).
    /// </summary>
    public static string? RevisionNotice(int? revision) =>
        FcFirmwareVersion.BehaviorRevision(revision) switch
        {
            3 => null,
            2 => "규약 판 2입니다. Loiter·RTL의 위치·헤딩 조건과 RTL 슬롯 시동 거부는 판 3 규약이라 모드 스위치 슬롯을 판정하지 않습니다.",
            null => "FC가 규약 판을 알려 주지 않았습니다. 모드 스위치 슬롯(Loiter·RTL 시동 조건)은 판 3 규약이라 판정하지 않습니다.",
            _ => $"규약 판 {revision}은 이 xgcs가 모르는 판입니다. 모드 스위치 슬롯을 판정하지 않습니다.",
        };

    /// <summary>
    /// 모든 항목을 목록 순서대로 판정합니다. 하나라도 문제면 전체는 문제, 아니면 모르는 항목이 있으면 모름입니다.
    /// 연결되지 않았으면 모든 항목을 판정하지 않습니다.
    /// </summary>
    public static PreflightReport Evaluate(PreflightInputs input)
    {
        // Both branches fill the same array shape, so the counting below treats connected and
        // disconnected reports alike.
        PreflightCheck[] checks;
        if (!input.IsConnected)
        {
            // When disconnected, no input is trusted at all, so every item comes back Unknown with
            // the same reason. The overall status is then Unknown and the summary shows 0
            // problems.
            checks = Array.ConvertAll(Titles, t => new PreflightCheck(t.id, t.title, PreflightStatus.Unknown, "FC에 연결되어 있지 않다"));
        }
        else
        {
            // The snapshot may be null; PreArm, Rc, Accel and GpsState all read it through
            // null-conditional calls and fall back to other sources.
            var system = FcSystemStatus.Fresh(input.SystemStatus, input.Now);
            // Computed once because both PreArm and Accel read the same filtered text.
            var recent = RecentPreArm(input);
            // GpsState feeds three consumers: the GPS check, the position wording (NoReceiver) and
            // the mode-slot fix requirement.
            var gps = GpsState(input, system);
            // Only the presence of a "pos.n" telemetry value matters here; its number is never
            // inspected.
            var position = input.Telemetry("pos.n") is not null;
            var heading = CompassState(input);
            checks =
            [
                Link(input), Revision(input), Parameters(input), PreArm(recent, system), Rc(input, system),
                Accel(recent, system), Compass(heading), Gps(gps), Position(position, gps.NoReceiver),
                ModeSlot(input, gps.HasFix, position, heading), Battery(input),
            ];
        }

        // Worked example: 11 checks with 1 Problem and 3 Unknown give overall Problem and the
        // summary "문제 1 · 확인 못 함 3 · 통과 7".
        var problems = checks.Count(c => c.Status == PreflightStatus.Problem);
        var unknowns = checks.Count(c => c.Status == PreflightStatus.Unknown);
        var overall = problems > 0 ? PreflightStatus.Problem : unknowns > 0 ? PreflightStatus.Unknown : PreflightStatus.Ok;
        // The invariant culture keeps the counts free of locale-specific digit formatting.
        var summary = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"문제 {problems} · 확인 못 함 {unknowns} · 통과 {checks.Length - problems - unknowns}");
        // The notice is only shown when connected. RevisionNotice returns null for revision 3,
        // which becomes an empty string so callers never get null.
        return new PreflightReport(checks, overall, summary,
            input.IsConnected ? RevisionNotice(input.ProtocolRevision) ?? string.Empty : string.Empty);
    }

    /// <summary>
    /// Warning counts as a Problem just like Lost. Any other LinkHealth value, including one not
    /// listed here, lands on Unknown.
    /// </summary>
    private static PreflightCheck Link(PreflightInputs input) => input.LinkHealth switch
    {
        LinkHealthState.Good => Make(LinkId, PreflightStatus.Ok, "HEARTBEAT가 제때 온다"),
        LinkHealthState.Warning => Make(LinkId, PreflightStatus.Problem, "HEARTBEAT가 늦거나 폐기가 많다(연결 줄 칩 참고)"),
        LinkHealthState.Lost => Make(LinkId, PreflightStatus.Problem, "HEARTBEAT가 3초 넘게 없다"),
        _ => Make(LinkId, PreflightStatus.Unknown, "링크 상태를 판정하지 않았다(시뮬레이터이거나 판정 전)"),
    };

    private static PreflightCheck Revision(PreflightInputs input)
    {
        // A missing AUTOPILOT_VERSION is Unknown, not Problem, since nothing was received to
        // judge.
        if (input.ProtocolRevision is not int protocol)
        {
            return Make(RevisionId, PreflightStatus.Unknown, "AUTOPILOT_VERSION을 받지 못했다");
        }

        // Only membership in the supported set matters. A revision that was received but is not in
        // the set is a Problem, unlike a missing one.
        return FcFirmwareVersion.SupportedProtocolRevisions.Contains(protocol)
            ? Make(RevisionId, PreflightStatus.Ok, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"판 {protocol}"))
            : Make(RevisionId, PreflightStatus.Problem, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"판 {protocol} — xgcs가 모르는 판"));
    }

    /// <summary>
    /// Not yet reading the parameters leaves this item Unknown. Compass and ModeSlot then also end
    /// up Unknown because their parameters are absent.
    /// </summary>
    private static PreflightCheck Parameters(PreflightInputs input) => input.HasParameters
        ? Make(ParametersId, PreflightStatus.Ok, "읽음")
        : Make(ParametersId, PreflightStatus.Unknown, "아직 읽지 않음 — 나침반·모드 슬롯을 판정할 수 없다");

    private static FcStatusText? RecentPreArm(PreflightInputs input)
    {
        // The text counts only if it starts with "PreArm:" (case-sensitive) and arrived at most
        // PreArmWindow ago. A text received exactly 10 s ago still counts, while 10.5 s ago it is
        // dropped.
        var latest = input.LatestPreArm;
        return latest is not null
            && latest.Text.StartsWith(PreArmPrefix, StringComparison.Ordinal)
            && input.Now - latest.ReceivedAt <= PreArmWindow
            ? latest
            : null;
    }

    /// <summary>
    /// FC의 사전점검 비트(SYS_STATUS)가 있으면 그것으로, 없으면 최근 PreArm STATUSTEXT로 판단한다.
    /// 둘 다 없으면 판단하지 않는다 — 받은 문장이 없다는 것이 통과를 뜻하지는 않는다.
    /// </summary>
    private static PreflightCheck PreArm(FcStatusText? recent, FcSystemStatus? system) => system?.StateOf(FcSensor.Prearm) switch
    {
        FcSensorState.Healthy => Make(PreArmId, PreflightStatus.Ok, "FC 사전점검 통과"),
        FcSensorState.Unhealthy => Make(PreArmId, PreflightStatus.Problem,
            recent is null ? "FC 사전점검 통과 못 함 — 이유는 시동 시도 때 PreArm STATUSTEXT로 옴" : "FC 사전점검 통과 못 함 — " + recent.Text),
        _ => recent is null
            ? Make(PreArmId, PreflightStatus.Unknown, "최근 10초에 받은 PreArm 없음 — 통과했다는 뜻은 아니다")
            : Make(PreArmId, PreflightStatus.Problem, recent.Text),
    };

    /// <summary>
    /// RC 수신 — 두 재료(SYS_STATUS RC receiver 비트, RC_CHANNELS 값)가 말하는 그대로.
    /// 둘이 엇갈리면 그 사실을 둘 다 적고, SYS_STATUS도 RC_CHANNELS도 없으면 판단하지 않는다.
    /// </summary>
    private static PreflightCheck Rc(PreflightInputs input, FcSystemStatus? system)
    {
        // The state is null when there is no SYS_STATUS snapshot. It is used only if it reports
        // Healthy or Unhealthy.
        var state = system?.StateOf(FcSensor.RcReceiver);
        var telemetryChannelCount = 0;
        var noSignalCount = 0;

        // Channel values are looked up as "rc.ch1" to "rc.chN" with invariant digits. Absent
        // channels are simply not counted.
        for (var n = 1; n <= RadioLayout.ChannelCount; n++)
        {
            if (input.Telemetry($"rc.ch{n.ToString(System.Globalization.CultureInfo.InvariantCulture)}") is { } rcValue)
            {
                telemetryChannelCount++;
                if (RadioLayout.IsNoSignal(rcValue))
                {
                    noSignalCount++;
                }
            }
        }

        // Tri-state result: null when no channel value arrived, and true only when every received
        // channel reads as no-signal. For example, 8 received channels with 7 at no-signal give
        // false.
        var noSignal = telemetryChannelCount != 0
            ? telemetryChannelCount == noSignalCount
            : (bool?)null;

        // A definite SYS_STATUS bit takes priority. Absent, Disabled or no snapshot all fall
        // through to the channel-only judgement at the end.
        if (state is FcSensorState.Healthy or FcSensorState.Unhealthy)
        {
            if (state == FcSensorState.Healthy)
            {
                return noSignal switch
                {
                    true => Make(RcId, PreflightStatus.Problem, "SYS_STATUS는 RC 정상인데 RC_CHANNELS는 신호 없음(880 µs) — 둘이 맞지 않는다"),
                    false => Make(RcId, PreflightStatus.Ok, "RC 수신 정상(SYS_STATUS) · 수신기 값이 들어온다"),
                    null => Make(RcId, PreflightStatus.Ok, "RC 수신 정상(SYS_STATUS) · RC_CHANNELS는 아직 없음"),
                };
            }

            // An Unhealthy bit is always a Problem. The channel values only change the wording,
            // including when they contradict the bit.
            return noSignal switch
            {
                true => Make(RcId, PreflightStatus.Problem, "RC 수신 없음(SYS_STATUS · 880 µs) — FC가 \"PreArm: no RC receiver signal\"로 시동을 거부한다"),
                false => Make(RcId, PreflightStatus.Problem, "SYS_STATUS는 RC 비정상인데 RC_CHANNELS는 값이 온다 — 둘이 맞지 않는다 — FC가 \"PreArm: no RC receiver signal\"로 시동을 거부한다"),
                null => Make(RcId, PreflightStatus.Problem, "RC 수신 비정상(SYS_STATUS) — FC가 \"PreArm: no RC receiver signal\"로 시동을 거부한다"),
            };
        }

        // Without a usable bit, the channels alone decide, and having no channel data at all is
        // Unknown.
        return noSignal switch
        {
            true => Make(RcId, PreflightStatus.Problem, "수신 신호 없음(880 µs) — FC가 \"PreArm: no RC receiver signal\"로 시동을 거부한다"),
            false => Make(RcId, PreflightStatus.Ok, "수신기 값이 들어온다"),
            null => Make(RcId, PreflightStatus.Unknown, "RC_CHANNELS가 오지 않음"),
        };
    }

    /// <summary>
    /// The recent text has already been filtered to "PreArm:"-prefixed messages inside the window.
    /// The accel phrase is then matched case-insensitively anywhere in it.
    /// </summary>
    private static PreflightCheck Accel(FcStatusText? recent, FcSystemStatus? system)
    {
        // 1) "accel not calibrated" STATUSTEXT가 최우선.
        if (recent is not null && recent.Text.Contains(AccelNotCalibratedText, StringComparison.OrdinalIgnoreCase))
        {
            return Make(
                AccelId,
                PreflightStatus.Problem,
                "FC가 수평 보정 안 됨을 알렸다 — IMU 보정 탭에서 가속도(수평) 보정");
        }

        // 2) STATUSTEXT가 없으면 SYS_STATUS 가속도 비트에서 읽습니다. 비트도 없으면 판단하지 않습니다.
        return system?.StateOf(FcSensor.Accel) switch
        {
            FcSensorState.Healthy => Make(AccelId, PreflightStatus.Ok, "보정됨(SYS_STATUS 가속도 정상)"),
            FcSensorState.Unhealthy => Make(AccelId, PreflightStatus.Problem, "레벨 보정 안 됨 또는 IMU 속도 낮음(SYS_STATUS 가속도) — 보정 안 했으면 IMU 보정 탭에서 가속도(수평) 보정"),
            FcSensorState.Absent or FcSensorState.Disabled => Make(AccelId, PreflightStatus.Problem, "FC가 가속도 센서를 없음·끔으로 알렸다"),
            _ => Make(AccelId, PreflightStatus.Unknown, "FC가 보정 여부를 알려 주지 않았다(SYS_STATUS 비트 없음). 안 했으면 \"PreArm: accel not calibrated\""),
        };
    }

    /// <summary>
    /// Shared by Compass and ModeSlot, so both report the same reading of the compass parameters.
    /// </summary>
    private enum Heading
    {
        Unknown,
        CompassOff,
        CompassUncalibrated,
        CompassReady,
    }

    private static Heading CompassState(PreflightInputs input)
    {
        // A missing COMPASS_USE is Unknown. Only the exact value 0 means off, and any other value
        // counts as in use.
        if (input.Parameter("COMPASS_USE") is not { } use)
        {
            return Heading.Unknown;
        }

        if (use == 0)
        {
            return Heading.CompassOff;
        }

        // All three offsets must be present. Only when all three are exactly zero is the compass
        // uncalibrated, so (0, 0, 0.5) counts as ready.
        if (input.Parameter("COMPASS_OFS_X") is not { } ofsX
            || input.Parameter("COMPASS_OFS_Y") is not { } ofsY
            || input.Parameter("COMPASS_OFS_Z") is not { } ofsZ)
        {
            return Heading.Unknown;
        }

        return ofsX == 0 && ofsY == 0 && ofsZ == 0 ? Heading.CompassUncalibrated : Heading.CompassReady;
    }

    /// <summary>
    /// A disabled compass is Ok here. ModeSlot still treats it as Unknown for mode number 5.
    /// </summary>
    private static PreflightCheck Compass(Heading heading) => heading switch
    {
        Heading.CompassReady => Make(CompassId, PreflightStatus.Ok, "COMPASS_USE 켜짐, 보정 오프셋 있음"),
        Heading.CompassUncalibrated => Make(CompassId, PreflightStatus.Problem, "켜졌는데 보정 안 됨(오프셋 0) — \"PreArm: compass not calibrated\""),
        Heading.CompassOff => Make(CompassId, PreflightStatus.Ok, "COMPASS_USE 0 — 쓰지 않음(헤딩은 GPS 방향 정렬)"),
        _ => Make(CompassId, PreflightStatus.Unknown, "COMPASS_USE·COMPASS_OFS_* 값이 없음"),
    };

    // GPS fix_type 읽기: 0 = 수신기 없음, 1 = 수신기 있음 fix 없음, 2+ = fix.
    private readonly record struct GpsReading(bool HasFix, string Reason, bool NoReceiver = false);

    /// <summary>
    /// Reads the "gps.fix" value: below 1 means no receiver, 1 means a receiver without a fix, and
    /// 2 or more means a fix.
    /// </summary>
    private static GpsReading GpsState(PreflightInputs input, FcSystemStatus? system)
    {
        // Without a fix value, NoReceiver is set only when SYS_STATUS explicitly reports the GPS
        // bit as Absent. Otherwise the reason stays open-ended.
        if (input.Telemetry("gps.fix") is not { } fixType)
        {
            return system?.StateOf(FcSensor.Gps) == FcSensorState.Absent
                ? new(false, "GPS 없음 또는 fix 없음(옛 펌웨어: GPS_RAW_INT 없음, SYS_STATUS GPS 꺼짐)", NoReceiver: true)
                : new(false, "GPS_RAW_INT가 오지 않음 — fix 없음(또는 GPS 없음, 링크 문제)");
        }

        // This also catches negative values, which are treated the same as fix_type 0.
        if (fixType < 1)
        {
            return new(false, "GPS 수신기 없음(fix_type 0)", NoReceiver: true);
        }

        if (fixType <= 1)
        {
            return new(false, "수신기는 있으나 fix 없음");
        }

        // The satellite count is optional. Both numbers are truncated to int for display, for
        // example fix 3 with 9 satellites becomes "fix 3 · 위성 9개".
        var sats = input.Telemetry("gps.sats") is { } satCount
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"fix {(int)fixType} · 위성 {(int)satCount}개")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"fix {(int)fixType}");
        return new(true, sats);
    }

    /// <summary>
    /// A missing fix is reported as Unknown rather than Problem. NoReceiver only changes the suffix
    /// of the message.
    /// </summary>
    private static PreflightCheck Gps(GpsReading gps) => gps.HasFix
        ? Make(GpsId, PreflightStatus.Ok, gps.Reason)
        : gps.NoReceiver
            ? Make(GpsId, PreflightStatus.Unknown, $"{gps.Reason} — Loiter·RTL을 쓸 수 없다")
            : Make(GpsId, PreflightStatus.Unknown, $"{gps.Reason} — Loiter·RTL에 필요");

    /// <summary>
    /// Same pattern as Gps: an absent position is Unknown, with the GPS-absent wording chosen from
    /// GpsState's NoReceiver.
    /// </summary>
    private static PreflightCheck Position(bool valid, bool gpsAbsent) => valid
        ? Make(PositionId, PreflightStatus.Ok, "LOCAL_POSITION_NED가 온다(위치 추정 유효)")
        : gpsAbsent
            ? Make(PositionId, PreflightStatus.Unknown, "GPS 없음이라 위치 추정 없음 — Loiter·RTL을 쓸 수 없다")
            : Make(PositionId, PreflightStatus.Unknown, "LOCAL_POSITION_NED가 오지 않음 — 위치 추정 무효, Loiter·RTL에 필요");

    private static PreflightCheck ModeSlot(PreflightInputs input, bool gpsFix, bool position, Heading heading)
    {
        // 사전점검의 Loiter·RTL 시동 조건은 판 3 규약이다.
        // 다른 판에서는 바뀌었을 수 있으니 판정하지 않는다.
        if (FcFirmwareVersion.BehaviorRevision(input.ProtocolRevision) != 3)
        {
            return Make(ModeSlotId, PreflightStatus.Unknown,
                input.ProtocolRevision is { } p
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"판 {p} — 판 3 규약이라 판정하지 않음")
                    : "규약 판을 몰라 판정하지 않음");
        }

        if (!input.HasParameters)
        {
            return Make(ModeSlotId, PreflightStatus.Unknown, "파라미터를 읽어야 슬롯의 모드를 안다");
        }

        // The FLTMODE_CH value, which may be absent, is turned into a channel number. That number
        // names the "rc.chN" telemetry key to read.
        var channel = FlightModeSlots.ModeChannel(input.Parameter("FLTMODE_CH"));
        var channelParameter = $"rc.ch{channel.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        if (input.Telemetry(channelParameter) is not { } raw)
        {
            return Make(ModeSlotId, PreflightStatus.Unknown, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"모드 채널 CH{channel} 값이 없음"));
        }

        if (RadioLayout.IsNoSignal(raw))
        {
            return Make(ModeSlotId, PreflightStatus.Unknown, "수신 신호 없음 — 슬롯을 알 수 없음");
        }

        // The raw channel value picks a slot number, which names the slot parameter. For example,
        // slot 3 reads "FLTMODE3".
        var slot = FlightModeSlots.CalculateSlot(raw);
        var slotValueParameter = "FLTMODE" + slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (input.Parameter(slotValueParameter) is not { } slotValue)
        {
            return Make(ModeSlotId, PreflightStatus.Unknown, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"슬롯 {slot}: {slotValueParameter} 값이 없음"));
        }

        // The parameter value is truncated to an int mode number, and its name is looked up with
        // revision 3 to match the gate above.
        var modeNumber = (int)slotValue;
        var modeName = FlightModeChoices.GetModeName(modeNumber, 3);
        var slotText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"슬롯 {slot} = {modeName}");

        // Mode number 5 needs a GPS fix and a position, then depends on the heading. Mode number 6
        // is always a Problem, and every other mode number is Ok.
        return modeNumber switch
        {
            5 when !gpsFix || !position => Make(ModeSlotId, PreflightStatus.Problem,
                $"{slotText} — {(gpsFix ? "위치 추정" : !position ? "GPS fix·위치 추정" : "GPS fix")}이 없어 FC가 시동을 거부한다"),
            5 => heading switch
            {
                Heading.CompassReady => Make(ModeSlotId, PreflightStatus.Ok, $"{slotText} — GPS fix·위치 추정·나침반 확인"),
                Heading.CompassUncalibrated => Make(ModeSlotId, PreflightStatus.Problem, $"{slotText} — 나침반이 보정되지 않음"),
                Heading.CompassOff => Make(ModeSlotId, PreflightStatus.Unknown, $"{slotText} — 나침반을 쓰지 않아 헤딩은 GPS 방향 정렬인데, GCS는 정렬 여부를 볼 수 없다"),
                _ => Make(ModeSlotId, PreflightStatus.Unknown, $"{slotText} — 헤딩(나침반) 상태를 알 수 없음"),
            },
            6 => Make(ModeSlotId, PreflightStatus.Problem, $"{slotText} — 이 슬롯에서는 FC가 시동을 거부한다"),
            _ => Make(ModeSlotId, PreflightStatus.Ok, $"{slotText} — 위치·헤딩 조건 없음"),
        };
    }

    /// <summary>
    /// Takes its own Fresh snapshot instead of Evaluate's and passes the voltage telemetry plus the
    /// BATT_* parameters to BatteryReadout.
    /// </summary>
    private static PreflightCheck Battery(PreflightInputs input)
    {
        var report = BatteryReadout.Evaluate(new BatteryInputs
        {
            SystemStatus = FcSystemStatus.Fresh(input.SystemStatus, input.Now),
            ChannelVolts = input.Telemetry("bat.voltage"),
            Cells = input.Parameter("BATT_CELLS"),
            LowVolts = input.Parameter("BATT_LOW_VOLT"),
            CriticalVolts = input.Parameter("BATT_CRT_VOLT"),
        });

        // Low and Critical both map to Problem. Any condition not listed falls to Ok, reporting
        // that a voltage was received without judging it against thresholds.
        return report.Condition switch
        {
            BatteryCondition.NoData => Make(BatteryId, PreflightStatus.Unknown, "전압 값이 없음(배터리 모니터 없음 또는 미수신)"),
            BatteryCondition.NoMonitor => Make(BatteryId, PreflightStatus.Unknown, "배터리 모니터 없음 — 전압을 볼 수 없다"),
            BatteryCondition.NotConnected => Make(BatteryId, PreflightStatus.Problem, "배터리 없음(연결 안 됨) — USB 전원만이면 FC가 시동을 거부한다"),
            BatteryCondition.ZeroVolts => Make(BatteryId, PreflightStatus.Problem, "0 V — USB 전원만 연결된 상태면 정상입니다. 이때 FC는 시동을 거부합니다."),
            BatteryCondition.Low or BatteryCondition.Critical => Make(BatteryId, PreflightStatus.Problem, $"{report.VoltageText} — {report.StatusText}"),
            BatteryCondition.Normal => Make(BatteryId, PreflightStatus.Ok, $"{report.VoltageText} — 정상"),
            _ => Make(BatteryId, PreflightStatus.Ok, $"{report.VoltageText} 받음(전압 기준은 판정하지 않음)"),
        };
    }
}
