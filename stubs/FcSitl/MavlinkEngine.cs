// 대역(stand-in): fpgaFC 비행 제어기·fc_sitl의 MAVLink 2 쪽 — 여기서는 얻을 수 없는 바깥 코드다.
// 링크 하나(TCP 손님·UDP·USB 직렬)마다 하나씩 돌며, 받은 프레임과 기체 상태로 답하고 텔레메트리를 정해진 빈도로 보낸다.
using System.Buffers.Binary;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using static Fenbetix.Core.Mavlink.MavlinkMessageIds;
using P = Fenbetix.Core.Mavlink.MavlinkPayloads;

namespace FcSitl;

sealed class MavlinkEngine
{
    private static readonly uint[] Streams =
        [Heartbeat, SysStatus, GpsRawInt, ScaledImu, ScaledImu2, ScaledPressure, Attitude, ServoOutputRaw, RcChannels, VfrHud, Vibration, LocalPositionNed, NamedValueFloat];

    private static readonly string[] NamedValues =
        ["CTRL_HZ", "CTRL_US", "CTRL_USMAX", "IMU_SHZ", "IMU_LOST", "IMU1_SHZ", "IMU1_LOST", "IMU_TEMP", "MAG_TEMP", "FPGA_TEMP"];

    private static readonly TimeSpan MagCalDuration = TimeSpan.FromSeconds(8);

    private readonly Vehicle _v;
    private readonly Action<byte[]> _send;
    private readonly Action? _enterBootloader;   // USB 직렬에서만 있다
    private readonly MavlinkFrameWriter _writer = new(1, 1);
    private readonly MavlinkParser _parser = new();
    private readonly Lock _gate = new();
    private readonly DateTime[] _due = new DateTime[Streams.Length];
    private readonly Random _random = new();
    private long _textSeq;
    private int _named;
    private byte[]? _file;                       // FTP로 연 param.pck
    private DateTime? _magCalStart;
    private bool _magAutosave;
    private DateTime _nextMagProgress;
    private readonly List<(double X, double Y, double Z)> _magSamples = [];

    public MavlinkEngine(Vehicle vehicle, Action<byte[]> send, Action? enterBootloader = null)
    {
        _v = vehicle;
        _send = send;
        _enterBootloader = enterBootloader;
        _textSeq = vehicle.RecentTextSeq();
    }

    public void Push(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            var frames = _parser.Push(data);
            if (_v.IsQuiet(DateTime.UtcNow))
                return;
            foreach (var frame in frames)
                Handle(frame);
        }
    }

    /// <summary>자주(수 ms마다) 부른다 — 때가 된 메시지를 보낸다. 첫 부름에 HEARTBEAT가 곧바로 나간다.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            if (_v.IsQuiet(now))
            {
                _magCalStart = null;
                return;
            }
            for (var i = 0; i < Streams.Length; i++)
            {
                if (now < _due[i])
                    continue;
                var period = TimeSpan.FromSeconds(1 / MavlinkRateExpectations.GetExpectedRate(Streams[i])!.Value);
                _due[i] = now - _due[i] > period ? now + period : _due[i] + period;
                Send(Streams[i], Build(Streams[i], now));
            }
            foreach (var (seq, _, severity, text) in _v.TextsAfter(_textSeq))
            {
                _textSeq = seq;
                var p = new byte[P.StatusText.Length];
                p[P.StatusText.Severity] = severity;
                MavlinkFrameWriter.WriteFixedString(p.AsSpan(P.StatusText.Text, P.StatusText.TextLength), text);
                Send(StatusText, p);
            }
            if (_magCalStart is { } start && now >= _nextMagProgress)
                MagCalStep(now, now - start);
        }
    }

    private void Send(uint id, byte[] payload) => _send(_writer.Build(id, payload));

    private byte[] Build(uint id, DateTime now)
    {
        lock (_v.Gate)
        {
            var t = _v.Clock.Elapsed.TotalSeconds;
            double Noise(double size) => (_random.NextDouble() - 0.5) * 2 * size;
            var gs = Math.Sqrt(_v.Vn * _v.Vn + _v.Ve * _v.Ve);
            var rc = _v.RcNow(now);
            byte[] p;
            switch (id)
            {
                case Heartbeat:
                    p = new byte[P.Heartbeat.Length];
                    U32(p, P.Heartbeat.CustomMode, _v.Mode);
                    p[P.Heartbeat.Type] = 2;        // 쿼드콥터
                    p[P.Heartbeat.Autopilot] = 3;
                    p[P.Heartbeat.BaseMode] = (byte)(P.Heartbeat.BaseModeCustomModeEnabled | (_v.Armed ? P.Heartbeat.BaseModeArmed : 0));
                    p[P.Heartbeat.SystemStatus] = (byte)(_v.Armed ? 4 : 3);
                    p[P.Heartbeat.MavlinkVersion] = 3;
                    return p;
                case SysStatus:
                    p = new byte[31];
                    const FcSensor all = FcSensor.Gyro | FcSensor.Accel | FcSensor.Mag | FcSensor.Baro | FcSensor.Gps | FcSensor.MotorOutputs
                        | FcSensor.RcReceiver | FcSensor.Ahrs | FcSensor.Battery | FcSensor.Prearm;
                    var health = all & ~(_v.Fix < 3 ? FcSensor.Gps : 0) & ~(rc is null ? FcSensor.RcReceiver : 0)
                        & ~(_v.PreArmReasons(now).Count > 0 ? FcSensor.Prearm : 0);
                    U32(p, P.SysStatus.SensorsPresent, (uint)all);
                    U32(p, P.SysStatus.SensorsEnabled, (uint)all);
                    U32(p, P.SysStatus.SensorsHealth, (uint)health);
                    U16(p, P.SysStatus.Load, (int)(310 + _v.Throttle * 200 + Noise(20)));
                    U16(p, P.SysStatus.VoltageBattery, (int)(_v.Battery * 1000));
                    U16(p, P.SysStatus.CurrentBattery, (int)((0.4 + _v.Throttle * 18 + Noise(0.05)) * 100));
                    p[P.SysStatus.BatteryRemaining] = (byte)Math.Clamp((_v.Battery - 13.2) / 3.6 * 100, 0, 100);
                    return p;
                case GpsRawInt:
                    p = new byte[30];
                    U64(p, 0, (ulong)(t * 1e6));
                    I32(p, P.GpsRawInt.Latitude, _v.Lat);
                    I32(p, P.GpsRawInt.Longitude, _v.Lon);
                    I32(p, P.GpsRawInt.AltitudeMillimetres, _v.AltMm);
                    U16(p, 20, _v.Fix >= 3 ? 90 : 9999);
                    U16(p, 22, _v.Fix >= 3 ? 140 : 9999);
                    U16(p, 24, (int)(gs * 100));
                    U16(p, 26, (int)((Math.Atan2(_v.Ve, _v.Vn) * 180 / Math.PI + 360) % 360 * 100));
                    p[P.GpsRawInt.FixType] = _v.Fix;
                    p[P.GpsRawInt.SatellitesVisible] = _v.Sats;
                    return p;
                case ScaledImu:
                case ScaledImu2:
                    p = new byte[P.ScaledImu2.Length];
                    U32(p, 0, _v.TimeBootMs);
                    I16(p, P.ScaledImu.XAcc, -Math.Sin(_v.Pitch) * 1000 + Noise(8));
                    I16(p, P.ScaledImu.YAcc, Math.Sin(_v.Roll) * Math.Cos(_v.Pitch) * 1000 + Noise(8));
                    I16(p, P.ScaledImu.ZAcc, -Math.Cos(_v.Roll) * Math.Cos(_v.Pitch) * 1000 + Noise(8));
                    I16(p, P.ScaledImu.XGyro, Noise(4));
                    I16(p, P.ScaledImu.YGyro, Noise(4));
                    I16(p, P.ScaledImu.ZGyro, Noise(4));
                    var mag = Magnetometer(now);
                    I16(p, P.ScaledImu.XMag, mag.X);
                    I16(p, P.ScaledImu.YMag, mag.Y);
                    I16(p, P.ScaledImu.ZMag, mag.Z);
                    if (id == ScaledImu)
                        return p[..22];
                    I16(p, P.ScaledImu2.Temperature, 4100 + 150 * Math.Sin(t / 60));
                    return p;
                case ScaledPressure:
                    p = new byte[P.ScaledPressure.Length];
                    U32(p, 0, _v.TimeBootMs);
                    F(p, P.ScaledPressure.PressAbs, 1013.25 - _v.Alt * 0.12 + Noise(0.02));
                    I16(p, P.ScaledPressure.Temperature, 2650 + Noise(10));
                    return p;
                case Attitude:
                    p = new byte[28];
                    U32(p, 0, _v.TimeBootMs);
                    F(p, P.Attitude.Roll, _v.Roll + 0.01 * Math.Sin(t * 1.3));
                    F(p, P.Attitude.Pitch, _v.Pitch + 0.01 * Math.Sin(t * 1.1));
                    F(p, P.Attitude.Yaw, _v.Yaw > Math.PI ? _v.Yaw - 2 * Math.PI : _v.Yaw);
                    F(p, P.Attitude.RollSpeed, 0.013 * Math.Cos(t * 1.3));
                    F(p, P.Attitude.PitchSpeed, 0.011 * Math.Cos(t * 1.1));
                    return p;
                case ServoOutputRaw:
                    p = new byte[P.ServoOutputRaw.Length];
                    U32(p, 0, (uint)(t * 1e6));
                    for (var motor = 1; motor <= 4; motor++)
                    {
                        var output = now < _v.MotorUntil
                            ? motor == _v.MotorTest ? 1000 + _v.MotorThrottle * 10 : 1000
                            : _v.Armed ? 1100 + _v.Throttle * 800 + Noise(5) : 1000;
                        U16(p, P.ServoOutputRaw.Servo(motor), (int)output);
                    }
                    return p;
                case RcChannels:
                    p = new byte[42];
                    U32(p, 0, _v.TimeBootMs);
                    for (var channel = 1; channel <= 18; channel++)
                        U16(p, P.RcChannels.Channel(channel), rc is not null && channel <= rc.Length ? (int)rc[channel - 1] : ushort.MaxValue);
                    p[P.RcChannels.ChannelCount] = (byte)(rc?.Length ?? 0);
                    p[P.RcChannels.Rssi] = (byte)(rc is null ? 0 : 200);
                    return p;
                case VfrHud:
                    p = new byte[20];
                    F(p, P.VfrHud.Airspeed, gs);
                    F(p, P.VfrHud.GroundSpeed, gs);
                    F(p, P.VfrHud.Altitude, _v.Alt);
                    F(p, P.VfrHud.Climb, _v.Climb);
                    I16(p, P.VfrHud.Heading, _v.Yaw * 180 / Math.PI);
                    U16(p, P.VfrHud.Throttle, (int)(_v.Throttle * 100));
                    return p;
                case Vibration:
                    p = new byte[P.Vibration.Length];
                    U64(p, P.Vibration.TimeUsec, (ulong)(t * 1e6));
                    F(p, P.Vibration.X, 1.5 + _v.Throttle * 12 + Noise(0.5));
                    F(p, P.Vibration.Y, 1.5 + _v.Throttle * 12 + Noise(0.5));
                    F(p, P.Vibration.Z, 2.5 + _v.Throttle * 18 + Noise(0.8));
                    return p;
                case LocalPositionNed:
                    p = new byte[P.LocalPositionNed.Length];
                    U32(p, 0, _v.TimeBootMs);
                    F(p, P.LocalPositionNed.X, _v.North);
                    F(p, P.LocalPositionNed.Y, _v.East);
                    F(p, P.LocalPositionNed.Z, -_v.Alt);
                    F(p, P.LocalPositionNed.Vx, _v.Vn);
                    F(p, P.LocalPositionNed.Vy, _v.Ve);
                    F(p, P.LocalPositionNed.Vz, -_v.Climb);
                    return p;
                default:
                    p = new byte[P.NamedValueFloat.Length];
                    var name = NamedValues[_named++ % NamedValues.Length];
                    U32(p, 0, _v.TimeBootMs);
                    F(p, P.NamedValueFloat.Value, name switch
                    {
                        "CTRL_HZ" => 1000 + Noise(2),
                        "CTRL_US" => 180 + _v.Throttle * 40 + Noise(15),
                        "CTRL_USMAX" => 420,
                        "IMU_SHZ" => 8000 + Noise(5),
                        "IMU1_SHZ" => 4000 + Noise(3),
                        "IMU_TEMP" => 41 + 1.5 * Math.Sin(t / 60),
                        "MAG_TEMP" => 31,
                        "FPGA_TEMP" => 48 + t / 600,
                        _ => 0,
                    });
                    MavlinkFrameWriter.WriteFixedString(p.AsSpan(P.NamedValueFloat.Name, P.NamedValueFloat.NameLength), name);
                    return p;
            }
        }
    }

    /// <summary>지자기(mGauss) — 평소에는 기수 방향으로 돈 지구 자기장, 나침반 보정 중에는 구 표면을 훑는다. 하드아이언은 SITL_MAG_OFS.</summary>
    private (double X, double Y, double Z) Magnetometer(DateTime now)
    {
        var (ox, oy, oz) = _v.Options.MagOffset;
        if (_magCalStart is not { } start)
            return (220 * Math.Cos(-_v.Yaw) + ox * 1000, 220 * Math.Sin(-_v.Yaw) + oy * 1000, 420 + oz * 1000);
        var elapsed = (now - start).TotalSeconds;
        var z = 1 - 2 * Math.Min(1, elapsed / MagCalDuration.TotalSeconds);
        var r = Math.Sqrt(1 - z * z);
        var sample = (X: 470 * r * Math.Cos(elapsed * 5) + ox * 1000, Y: 470 * r * Math.Sin(elapsed * 5) + oy * 1000, Z: 470 * z + oz * 1000);
        _magSamples.Add(sample);
        return sample;
    }

    private void Handle(MavlinkFrame frame)
    {
        switch (frame.MessageId)
        {
            case ParamRequestList:
                for (var i = 0; i < _v.Parameters.Count; i++)
                    SendParam(i);
                break;
            case ParamRequestRead:
                var index = frame.ReadI16(P.ParamRequestRead.Index);
                if (index < 0)
                    index = (short)_v.IndexOf(frame.ReadString(P.ParamRequestRead.Id, P.ParamRequestRead.IdLength));
                if (index >= 0 && index < _v.Parameters.Count)
                    SendParam(index);
                break;
            case ParamSet:
                var set = _v.IndexOf(frame.ReadString(P.ParamSet.Id, P.ParamSet.IdLength));
                if (set >= 0)
                {
                    _v.SetParameter(set, frame.ReadFloat(P.ParamSet.Value));
                    SendParam(set);
                }
                break;
            case CommandLong:
                HandleCommand(frame);
                break;
            case FileTransferProtocol:
                HandleFtp(frame);
                break;
            case LogRequestList:
                HandleLogList(frame);
                break;
            case LogRequestData:
                HandleLogData(frame);
                break;
            case LogErase:
                lock (_v.Gate) _v.Logs.Clear();
                break;
        }
    }

    private void SendParam(int index)
    {
        var p = new byte[P.ParamValue.Length];
        lock (_v.Gate)
        {
            var descriptor = _v.Parameters[index];
            F(p, P.ParamValue.Value, _v.Values[index]);
            U16(p, P.ParamValue.Count, _v.Parameters.Count);
            U16(p, P.ParamValue.Index, index);
            MavlinkFrameWriter.WriteFixedString(p.AsSpan(P.ParamValue.Id, P.ParamValue.IdLength), descriptor.Name);
            p[P.ParamValue.Type] = Vehicle.MavType(descriptor.Type);
        }
        Send(ParamValue, p);
    }

    private void HandleCommand(MavlinkFrame frame)
    {
        var command = frame.ReadU16(P.CommandLong.Command);
        float Param(int n) => frame.ReadFloat(P.CommandLong.Param(n));
        var armed = _v.Armed;
        Action? after = null;
        MavResult result;
        switch (command)
        {
            case MavCommands.RequestMessage:
                result = (uint)Param(1) == AutopilotVersion ? MavResult.Accepted : MavResult.Unsupported;
                after = () => Send(AutopilotVersion, BuildVersion());
                if (result != MavResult.Accepted) after = null;
                break;
            case MavCommands.PreflightStorage:
                result = _v.Options.RefuseSave ? MavResult.Denied : armed ? MavResult.TemporarilyRejected : MavResult.Accepted;
                if (result == MavResult.Accepted)
                    _v.Storage((int)Param(1));
                break;
            case MavCommands.PreflightRebootShutdown:
                var target = (int)Param(1);
                result = armed ? MavResult.Denied
                    : target == 1 || (target == 3 && _enterBootloader is not null) ? MavResult.Accepted : MavResult.Unsupported;
                if (result == MavResult.Accepted)
                    after = target == 1 ? () => _v.Reboot(TimeSpan.FromSeconds(2)) : _enterBootloader;
                break;
            case MavCommands.DoMotorTest:
                var motor = (int)Param(1);
                result = armed ? MavResult.Denied : motor is < 1 or > 4 || Param(2) != 0 ? MavResult.Failed : MavResult.Accepted;
                if (result == MavResult.Accepted)
                {
                    lock (_v.Gate)
                    {
                        _v.MotorTest = motor;
                        _v.MotorThrottle = Math.Clamp(Param(3), 0, 100);
                        _v.MotorUntil = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Clamp(Param(4), 0, 10));
                    }
                    _v.Say(6, $"Motor test: motor {motor} {Param(3):F0}% {Param(4):F1}s");
                }
                break;
            case MavCommands.PreflightCalibration:
                result = armed ? MavResult.TemporarilyRejected : MavResult.Accepted;
                if (result == MavResult.Accepted)
                    _v.Say(6, "Calibration successful");
                break;
            case MavCommands.DoStartMagCal:
                result = armed ? MavResult.TemporarilyRejected : MavResult.Accepted;
                if (result == MavResult.Accepted)
                {
                    _magCalStart = DateTime.UtcNow;
                    _magAutosave = Param(3) != 0;
                    _magSamples.Clear();
                    _nextMagProgress = default;
                }
                break;
            case MavCommands.DoAcceptMagCal:
                result = MavResult.Accepted;
                break;
            case MavCommands.DoCancelMagCal:
                _magCalStart = null;
                result = MavResult.Accepted;
                break;
            default:
                result = MavResult.Unsupported;
                break;
        }

        var ack = new byte[10];
        U16(ack, P.CommandAck.Command, command);
        ack[P.CommandAck.Result] = (byte)result;
        ack[8] = frame.SystemId;      // target_system
        ack[9] = frame.ComponentId;   // target_component
        Send(CommandAck, ack);
        after?.Invoke();
    }

    private byte[] BuildVersion()
    {
        var p = new byte[P.AutopilotVersion.Length];
        U64(p, P.AutopilotVersion.Capabilities, P.AutopilotVersion.CapabilityFtp);
        U64(p, P.AutopilotVersion.Uid, 0x5349_544C_0000_0000UL | (uint)_v.Options.BasePort);
        U32(p, P.AutopilotVersion.FlightSwVersion, (1u << 24) | ((uint)_v.ProtocolRevision << 16));
        U16(p, P.AutopilotVersion.ProductId, P.AutopilotVersion.ProductDock);
        MavlinkFrameWriter.WriteFixedString(p.AsSpan(P.AutopilotVersion.FlightCustomVersion, P.AutopilotVersion.FlightCustomVersionLength), "sitl");
        MavlinkFrameWriter.WriteFixedString(p.AsSpan(P.AutopilotVersion.OsCustomVersion, P.AutopilotVersion.OsCustomVersionLength), "FC_SITL");
        return p;
    }

    /// <summary>나침반 보정 진행 — 5 Hz MAG_CAL_PROGRESS, 끝나면 받은 표본의 중심·반지름으로 MAG_CAL_REPORT.</summary>
    private void MagCalStep(DateTime now, TimeSpan elapsed)
    {
        _nextMagProgress = now + TimeSpan.FromMilliseconds(200);
        var fraction = Math.Min(1, elapsed / MagCalDuration);
        if (fraction < 1 || _magSamples.Count < 10)
        {
            var p = new byte[P.MagCalProgress.Length];
            var last = _magSamples.Count > 0 ? _magSamples[^1] : default;
            var (ox, oy, oz) = _v.Options.MagOffset;
            F(p, P.MagCalProgress.DirectionX, _magSamples.Count > 0 ? last.X - ox * 1000 : 0);
            F(p, P.MagCalProgress.DirectionY, _magSamples.Count > 0 ? last.Y - oy * 1000 : 0);
            F(p, P.MagCalProgress.DirectionZ, _magSamples.Count > 0 ? last.Z - oz * 1000 : 1);
            p[P.MagCalProgress.CalMask] = 1;
            p[P.MagCalProgress.CalStatus] = (byte)(fraction < 0.5 ? 2 : 3);
            p[P.MagCalProgress.Attempt] = 1;
            p[P.MagCalProgress.CompletionPct] = (byte)(fraction * 100);
            var bits = _magSamples.Count > 0 ? (int)(fraction * 80) : 0;
            for (var bit = 0; bit < bits; bit++)
                p[P.MagCalProgress.CompletionMask + bit / 8] |= (byte)(1 << (bit % 8));
            Send(MagCalProgress, p);
            return;
        }

        // 축마다 최소·최대의 가운데가 하드아이언, 중심에서의 거리 편차가 fitness다
        var center = (X: (_magSamples.Min(s => s.X) + _magSamples.Max(s => s.X)) / 2,
                      Y: (_magSamples.Min(s => s.Y) + _magSamples.Max(s => s.Y)) / 2,
                      Z: (_magSamples.Min(s => s.Z) + _magSamples.Max(s => s.Z)) / 2);
        var distances = _magSamples.Select(s => Math.Sqrt(Math.Pow(s.X - center.X, 2) + Math.Pow(s.Y - center.Y, 2) + Math.Pow(s.Z - center.Z, 2))).ToList();
        var radius = distances.Average();
        var fitness = Math.Sqrt(distances.Average(d => (d - radius) * (d - radius)));
        var report = new byte[P.MagCalReport.Length];
        F(report, P.MagCalReport.Fitness, fitness);
        F(report, P.MagCalReport.OfsX, -center.X);
        F(report, P.MagCalReport.OfsY, -center.Y);
        F(report, P.MagCalReport.OfsZ, -center.Z);
        F(report, 16, 1);   // diag_x..z
        F(report, 20, 1);
        F(report, 24, 1);
        report[P.MagCalReport.CalMask] = 1;
        report[P.MagCalReport.CalStatus] = (byte)(fitness < 50 ? 4 : 5);   // 4 = MAG_CAL_SUCCESS
        report[P.MagCalReport.Autosaved] = (byte)(_magAutosave && fitness < 50 ? 1 : 0);
        if (report[P.MagCalReport.Autosaved] != 0)
        {
            foreach (var (axis, value) in new[] { ("X", -center.X), ("Y", -center.Y), ("Z", -center.Z) })
                if (_v.IndexOf("COMPASS_OFS_" + axis) is var i and >= 0)
                    _v.SetParameter(i, (float)value);
        }
        Send(MagCalReport, report);
        _magCalStart = null;
    }

    private void HandleFtp(MavlinkFrame frame)
    {
        const int dataLength = P.FileTransferProtocol.DataLength;
        var opcode = (MavFtpOpcode)frame.ReadU8(P.FileTransferProtocol.Opcode);
        var seq = frame.ReadU16(P.FileTransferProtocol.SeqNumber);
        var offset = frame.ReadU32(P.FileTransferProtocol.Offset);
        void Reply(bool ack, ReadOnlySpan<byte> data, uint at = 0, bool burstComplete = false)
        {
            var p = new byte[P.FileTransferProtocol.Length];
            p[P.FileTransferProtocol.TargetSystem] = frame.SystemId;
            p[P.FileTransferProtocol.TargetComponent] = frame.ComponentId;
            U16(p, P.FileTransferProtocol.SeqNumber, ++seq);
            p[P.FileTransferProtocol.Session] = frame.ReadU8(P.FileTransferProtocol.Session);
            p[P.FileTransferProtocol.Opcode] = (byte)(ack ? MavFtpOpcode.Ack : MavFtpOpcode.Nak);
            p[P.FileTransferProtocol.Size] = (byte)data.Length;
            p[P.FileTransferProtocol.ReqOpcode] = (byte)opcode;
            p[P.FileTransferProtocol.BurstComplete] = (byte)(burstComplete ? 1 : 0);
            U32(p, P.FileTransferProtocol.Offset, at);
            data.CopyTo(p.AsSpan(P.FileTransferProtocol.Data));
            Send(FileTransferProtocol, p);
        }
        void Nak(MavFtpError error) => Reply(false, [(byte)error]);

        if (_v.Options.NoFtp)
        {
            Nak(MavFtpError.Fail);
            return;
        }
        switch (opcode)
        {
            case MavFtpOpcode.OpenFileRO:
                var path = frame.ReadString(P.FileTransferProtocol.Data, Math.Min((int)frame.ReadU8(P.FileTransferProtocol.Size), dataLength));
                if (!path.StartsWith("@PARAM/param.pck", StringComparison.Ordinal))
                {
                    Nak(MavFtpError.FileNotFound);
                    break;
                }
                _file = _v.BuildParamPack(path.Contains("withdefaults=1", StringComparison.Ordinal));
                Reply(true, BitConverter.GetBytes((uint)_file.Length));
                break;
            case MavFtpOpcode.ReadFile:
            case MavFtpOpcode.BurstReadFile:
                if (_file is null)
                    Nak(MavFtpError.InvalidSession);
                else if (offset >= _file.Length)
                    Nak(MavFtpError.EndOfFile);
                else if (opcode == MavFtpOpcode.ReadFile)
                    Reply(true, _file.AsSpan((int)offset, Math.Min(dataLength, _file.Length - (int)offset)), offset);
                else
                {
                    for (var at = (int)offset; at < _file.Length; at += dataLength)
                        Reply(true, _file.AsSpan(at, Math.Min(dataLength, _file.Length - at)), (uint)at, at + dataLength >= _file.Length);
                }
                break;
            case MavFtpOpcode.TerminateSession:
            case MavFtpOpcode.ResetSessions:
                _file = null;
                Reply(true, []);
                break;
            default:
                Nak(MavFtpError.UnknownCommand);
                break;
        }
    }

    private void HandleLogList(MavlinkFrame frame)
    {
        List<(ushort Id, uint TimeUtc, byte[] Data)> logs;
        lock (_v.Gate) logs = [.. _v.Logs];
        var first = frame.ReadU16(P.LogRequestList.Start);
        var last = frame.ReadU16(P.LogRequestList.End);
        var selected = logs.Count == 0
            ? [(0, 0, [])]   // 로그가 없으면 num_logs 0인 항목 하나
            : logs.Where(l => l.Id >= first && l.Id <= last).ToList();
        foreach (var (id, time, data) in selected)
        {
            var p = new byte[P.LogEntry.Length];
            U32(p, P.LogEntry.TimeUtc, time);
            U32(p, P.LogEntry.Size, (uint)data.Length);
            U16(p, P.LogEntry.Id, id);
            U16(p, P.LogEntry.NumLogs, logs.Count);
            U16(p, P.LogEntry.LastLogNum, logs.Count == 0 ? 0 : logs[^1].Id);
            Send(LogEntry, p);
        }
    }

    private void HandleLogData(MavlinkFrame frame)
    {
        var id = frame.ReadU16(P.LogRequestData.Id);
        byte[]? data;
        lock (_v.Gate) data = _v.Logs.FirstOrDefault(l => l.Id == id).Data;
        if (data is null)
            return;
        var start = frame.ReadU32(P.LogRequestData.Offset);
        var end = (uint)Math.Min(data.Length, (long)start + frame.ReadU32(P.LogRequestData.Count));
        var at = start;
        do
        {
            var count = (int)Math.Min(P.LogData.DataLength, end > at ? end - at : 0);
            var p = new byte[P.LogData.Length];
            U32(p, P.LogData.Offset, at);
            U16(p, P.LogData.Id, id);
            p[P.LogData.Count] = (byte)count;
            if (count > 0)
                data.AsSpan((int)at, count).CopyTo(p.AsSpan(P.LogData.Data));
            Send(LogData, p);
            at += (uint)count;
        } while (at < end);
    }

    private static void U16(byte[] p, int at, int value) => BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(at), (ushort)value);
    private static void I16(byte[] p, int at, double value) => BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(at), (short)Math.Clamp(value, short.MinValue, short.MaxValue));
    private static void U32(byte[] p, int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(at), value);
    private static void I32(byte[] p, int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(at), value);
    private static void U64(byte[] p, int at, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(p.AsSpan(at), value);
    private static void F(byte[] p, int at, double value) => BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(at), (float)value);
}
