// 대역(stand-in): fpgaFC 비행 제어기(장치)와 그 펌웨어의 SITL 빌드 fc_sitl — 여기서는 얻을 수 없는 바깥 코드다.
// 이 파일은 그 기체 상태(파라미터·RC·GPS·시동·모드·로그·콘솔 답)를 가진다. 모든 링크가 이 상태 하나를 함께 본다.
using System.Diagnostics;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Sitl;

namespace FcSitl;

/// <summary>기체 상태. 값은 받은 입력(RC·GPS·명령)과 작은 자기 상태에서만 나온다.</summary>
sealed class Vehicle
{
    private const double HomeLat = 37.5665, HomeLon = 126.9780, HomeAltM = 38;

    private readonly float[] _saved;
    private readonly Dictionary<string, int> _byName = new(StringComparer.Ordinal);
    private readonly List<(long Seq, DateTime At, byte Severity, string Text)> _texts = [];
    private readonly double[] _builtinRc;
    private long _textSeq;
    private DateTime _nextPreArm;

    public Vehicle(Options options)
    {
        Options = options;
        Parameters = ParameterMetadataTable.LoadEmbedded().Describe().OrderBy(d => d.Index).ToList();
        Values = Parameters.Select(d => (float)(d.Default ?? 0)).ToArray();
        _saved = (float[])Values.Clone();
        for (var i = 0; i < Parameters.Count; i++)
            _byName[Parameters[i].Name] = i;
        _builtinRc = SitlRcChannels.ToRaw(SitlRcChannels.StickCenter, SitlRcChannels.StickCenter, SitlRcChannels.StickMin, SitlRcChannels.StickCenter, false, 1)
            .Select(raw => SbusFrame.RawToMicroseconds(raw)).ToArray();
        var now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int[] sizes = [3_000, 18_000, 45_000];
        Logs = sizes.Select((size, i) => ((ushort)(i + 1), now - (uint)(sizes.Length - i) * 3600,
            Enumerable.Range(0, size).Select(k => (byte)(k * 31 + i * 7)).ToArray())).ToList();
    }

    public object Gate { get; } = new();
    public Options Options { get; }
    public Stopwatch Clock { get; } = Stopwatch.StartNew();
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }
    public float[] Values { get; }
    public List<(ushort Id, uint TimeUtc, byte[] Data)> Logs { get; }

    public int ProtocolRevision => Options.Persist ? 7 : 6;
    public uint TimeBootMs => (uint)Clock.ElapsedMilliseconds;

    // 입력
    public double[]? Rc;           // SBUS에서 받은 16채널(µs)
    public DateTime RcAt;
    public int Lat, Lon, AltMm;    // GPS(1e7 도, mm)
    public byte Fix, Sats;
    public DateTime GpsAt;

    // 비행 상태
    public bool Armed;
    public uint Mode = FlightModes.Stabilize;
    public double Throttle, Roll, Pitch, Yaw, Alt, Climb, North, East, Vn, Ve;
    public double Battery = 16.8;
    public DateTime QuietUntil;    // 재부팅 중 — 링크가 조용하다
    public int MotorTest;
    public double MotorThrottle;
    public DateTime MotorUntil;

    public bool IsQuiet(DateTime now) => now < QuietUntil;

    /// <summary>지금 유효한 RC — SBUS가 0.5초 안에 왔거나, 내장 조종기. 없으면 null.</summary>
    public double[]? RcNow(DateTime now) =>
        Rc is not null && now - RcAt < TimeSpan.FromSeconds(0.5) ? Rc : Options.BuiltinRc ? _builtinRc : null;

    public List<string> PreArmReasons(DateTime now)
    {
        var reasons = new List<string>();
        if (RcNow(now) is null) reasons.Add("RC not found");
        if (Fix < 3) reasons.Add("GPS: no 3D fix");
        return reasons;
    }

    /// <summary>50 Hz로 부른다 — 스틱·시동 스위치에서 자세·고도·위치·배터리를 굴린다.</summary>
    public void Step(double dt)
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            var rc = RcNow(now);
            var ready = PreArmReasons(now).Count == 0;
            var wasArmed = Armed;
            Armed = rc is not null && rc[SitlRcChannels.Arm] > 1500 && ready && !IsQuiet(now);
            if (Armed != wasArmed)
                Say(6, Armed ? "Arming motors" : "Disarming motors");
            if (rc is not null)
                Mode = ModeOf(rc[SitlRcChannels.Mode]);

            double Stick(int channel) => Armed ? Math.Clamp((rc![channel] - SitlRcChannels.StickCenter) / 450, -1, 1) : 0;
            Throttle = Armed ? Math.Clamp((rc![SitlRcChannels.Throttle] - SitlRcChannels.StickMin) / 900, 0, 1) : 0;
            Roll += (Stick(SitlRcChannels.Roll) * 0.5 - Roll) * Math.Min(1, dt * 4);
            Pitch += (-Stick(SitlRcChannels.Pitch) * 0.5 - Pitch) * Math.Min(1, dt * 4);
            Yaw = (Yaw + Stick(SitlRcChannels.Yaw) * 1.5 * dt + 2 * Math.PI) % (2 * Math.PI);
            Climb = Armed ? (Throttle - 0.5) * 5 : Alt > 0 ? -2 : 0;
            Alt = Math.Max(0, Alt + Climb * dt);
            var airborne = Alt > 0.2;
            Vn = airborne ? (-Pitch * Math.Cos(Yaw) - Roll * Math.Sin(Yaw)) * 8 : 0;
            Ve = airborne ? (-Pitch * Math.Sin(Yaw) + Roll * Math.Cos(Yaw)) * 8 : 0;
            North += Vn * dt;
            East += Ve * dt;
            Battery = Math.Max(13.2, Battery - dt * (0.0004 + Throttle * 0.004));

            if (Options.Gps)
            {
                Fix = 3;
                Sats = 14;
                Lat = (int)((HomeLat + North / 111_320) * 1e7);
                Lon = (int)((HomeLon + East / (111_320 * Math.Cos(HomeLat * Math.PI / 180))) * 1e7);
                AltMm = (int)((HomeAltM + Alt) * 1000);
                GpsAt = now;
            }
            else if (now - GpsAt > TimeSpan.FromSeconds(2))
            {
                Fix = 0;
                Sats = 0;
            }

            if (!Armed && now >= _nextPreArm && !IsQuiet(now))
            {
                _nextPreArm = now + TimeSpan.FromSeconds(8);
                foreach (var reason in PreArmReasons(now))
                    Say(4, "PreArm: " + reason);
            }
        }
    }

    private static uint ModeOf(double microseconds)
    {
        var slots = SitlRcChannels.ModeSlotMicroseconds;
        var slot = Enumerable.Range(0, slots.Count).MinBy(i => Math.Abs(slots[i] - microseconds));
        return FlightModes.KnownModes.First(m => m.Name == SitlRcChannels.DefaultModeNames[slot]).Id;
    }

    /// <summary>SBUS 프레임(0x0F … 0x00) — 프레임 분실·페일세이프 플래그가 없으면 16채널을 µs로 받아 둔다.</summary>
    public bool TryRc(ReadOnlySpan<byte> frame)
    {
        if (frame[0] != SbusFrame.Header || frame[^1] != SbusFrame.Footer)
            return false;
        lock (Gate)
        {
            if ((frame[23] & (SbusFrame.FlagFailsafe | SbusFrame.FlagFrameLost)) == 0)
                (Rc, RcAt) = (SbusFrame.Unpack(frame).Select(raw => SbusFrame.RawToMicroseconds(raw)).ToArray(), DateTime.UtcNow);
        }
        return true;
    }

    /// <summary>UBX NAV-PVT 프레임(B5 62 01 07, Fletcher 체크섬) — 위치·fix·위성 수를 받아 둔다.</summary>
    public bool TryGps(ReadOnlySpan<byte> frame)
    {
        var (a, b) = UbxNavPvt.Checksum(frame[2..^2]);
        if (frame[0] != UbxNavPvt.Sync1 || frame[1] != UbxNavPvt.Sync2 || frame[2] != UbxNavPvt.Class || frame[3] != UbxNavPvt.Id
            || a != frame[^2] || b != frame[^1])
            return false;
        var pvt = frame[6..^2];
        lock (Gate)
        {
            (Fix, Sats, GpsAt) = (pvt[UbxNavPvt.OffsetFixType], pvt[UbxNavPvt.OffsetNumSv], DateTime.UtcNow);
            Lon = BitConverter.ToInt32(pvt[UbxNavPvt.OffsetLon..]);
            Lat = BitConverter.ToInt32(pvt[UbxNavPvt.OffsetLat..]);
            AltMm = BitConverter.ToInt32(pvt[UbxNavPvt.OffsetHeightMsl..]);
        }
        return true;
    }

    /// <summary>STATUSTEXT로 모든 링크에 알린다.</summary>
    public void Say(byte severity, string text)
    {
        lock (Gate)
        {
            // 최근 10초의 글만 둔다 — 새로 붙은 링크도 PreArm 같은 글을 받는다
            _texts.RemoveAll(t => t.At < DateTime.UtcNow.AddSeconds(-10));
            _texts.Add((++_textSeq, DateTime.UtcNow, severity, text));
        }
        Console.WriteLine("statustext: " + text);
    }

    public List<(long Seq, DateTime At, byte Severity, string Text)> TextsAfter(long seq)
    {
        lock (Gate) return _texts.Where(t => t.Seq > seq).ToList();
    }

    public int IndexOf(string name) => _byName.TryGetValue(name, out var index) ? index : -1;

    /// <summary>PARAM_SET — 읽기 전용은 그대로, 아니면 설명의 Minimum·Maximum으로 막는다. 적용된 값을 돌려준다.</summary>
    public float SetParameter(int index, float value)
    {
        lock (Gate)
        {
            var descriptor = Parameters[index];
            if (descriptor.IsReadOnly || float.IsNaN(value))
                return Values[index];
            double v = value;
            if (descriptor.Minimum is { } min) v = Math.Max(v, min);
            if (descriptor.Maximum is { } max) v = Math.Min(v, max);
            Values[index] = (float)v;
            if (Options.Persist)
                _saved[index] = Values[index];
            return Values[index];
        }
    }

    /// <summary>보정 결과 — 보정 전용(읽기 전용) 값도 FC 자신은 적고, 곧바로 저장한다.</summary>
    public void StoreCalibration(string name, double value)
    {
        lock (Gate)
        {
            if (IndexOf(name) is var i and >= 0)
                Values[i] = _saved[i] = (float)value;
        }
    }

    /// <summary>PREFLIGHT_STORAGE — 지금 값을 플래시(재부팅 뒤에도 남는 값)에 적는다.</summary>
    public void Save()
    {
        lock (Gate) Array.Copy(Values, _saved, Values.Length);
    }

    /// <summary>재부팅 — 저장하지 않은 값은 잃고, 부팅 시계가 다시 0부터 간다. <paramref name="quiet"/> 동안 링크는 조용하다.</summary>
    public void Reboot(TimeSpan quiet)
    {
        lock (Gate)
        {
            Array.Copy(_saved, Values, Values.Length);
            Armed = false;
            MotorUntil = default;
            QuietUntil = DateTime.UtcNow + quiet;
            Clock.Restart();
        }
        Console.WriteLine("rebooting");
    }

    public byte[] BuildParamPack(bool withDefaults)
    {
        lock (Gate)
        {
            var entries = Parameters.Select((d, i) => new ParamPackEntry(d.Name, Values[i], ParamPackType.Float, d.Default)).ToList();
            return ParamPack.Build(entries, withDefaults);
        }
    }

    public const string Prompt = "fpgaFC> ";

    /// <summary>텍스트 콘솔 한 줄의 답.</summary>
    public string Answer(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var index = words is ["param", var wanted, ..] ? IndexOf(wanted) : -1;
        lock (Gate)
        {
            return words switch
            {
                [] => "",
                ["help"] => "commands: help, version, status, param <NAME> [VALUE], mavlink usb, bootloader, exit",
                ["version"] => $"fpgaFC 1.{ProtocolRevision}.0 (sitl stand-in)",
                ["status"] => $"armed={Armed} mode={Mode} alt={Alt:F1}m gps_fix={Fix} sats={Sats} rc={(RcNow(DateTime.UtcNow) is null ? "none" : "ok")} batt={Battery:F2}V",
                ["param", var name] when index >= 0 => $"{name} = {Values[index]}",
                ["param", var name, var text] when index >= 0 && float.TryParse(text, out var value) =>
                    $"{name} = {SetParameter(index, value)}",
                ["param", ..] => "no such parameter",
                _ => $"unknown command: {line.Trim()}",
            };
        }
    }
}
