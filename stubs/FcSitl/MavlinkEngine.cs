// 대역(stand-in): fpgaFC 비행 제어기·fc_sitl의 MAVLink 2 쪽 — 여기서는 얻을 수 없는 바깥 코드다.
// 링크 하나(TCP 손님·UDP·USB 직렬)마다 하나씩 돌며, 받은 프레임과 기체 상태로 답하고 텔레메트리를 정해진 빈도로 보낸다.
using System.Runtime.InteropServices;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using static Fenbetix.Core.Mavlink.MavlinkMessageIds;
using P = Fenbetix.Core.Mavlink.MavlinkPayloads;

namespace FcSitl;

sealed class MavlinkEngine
{
    private static readonly uint[] Streams =
        [Heartbeat, SysStatus, GpsRawInt, ScaledImu, ScaledImu2, ScaledPressure, Attitude, ServoOutputRaw, RcChannels, VfrHud, Vibration, LocalPositionNed, NamedValueFloat];

    // NAMED_VALUE_FLOAT 이름·기준값·흔들림
    private static readonly (string Name, double Value, double Noise)[] NamedValues =
        [("CTRL_HZ", 1000, 2), ("CTRL_US", 190, 15), ("CTRL_USMAX", 420, 0), ("IMU_SHZ", 8000, 5), ("IMU_LOST", 0, 0),
         ("IMU1_SHZ", 4000, 3), ("IMU1_LOST", 0, 0), ("IMU_TEMP", 41, 0.3), ("MAG_TEMP", 31, 0.2), ("FPGA_TEMP", 48, 0.3)];

    private const FcSensor Sensors = FcSensor.Gyro | FcSensor.Accel | FcSensor.Mag | FcSensor.Baro | FcSensor.Gps
        | FcSensor.MotorOutputs | FcSensor.RcReceiver | FcSensor.Ahrs | FcSensor.Battery | FcSensor.Prearm;

    private static readonly TimeSpan MagCalDuration = TimeSpan.FromSeconds(8);
    private static readonly (double X, double Y, double Z) HardIron = (85, -40, 120);   // mGauss

    private readonly Vehicle _v;
    private readonly Action<byte[]> _send;
    private readonly Action? _enterBootloader;   // USB 직렬에서만 있다
    private readonly MavlinkFrameWriter _writer = new(1, 1);
    private readonly MavlinkParser _parser = new();
    private readonly Lock _gate = new();
    private readonly DateTime[] _due = new DateTime[Streams.Length];
    private readonly Random _random = new();
    private readonly List<(double X, double Y, double Z)> _magSamples = [];
    private long _textSeq;
    private int _named;
    private byte[]? _file;                       // FTP로 연 param.pck
    private DateTime? _magCalStart;
    private DateTime _nextMagProgress;
    private bool _magAutosave;

    public MavlinkEngine(Vehicle vehicle, Action<byte[]> send, Action? enterBootloader = null)
    {
        _v = vehicle;
        _send = send;
        _enterBootloader = enterBootloader;
    }

    public void Push(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            var frames = _parser.Push(data);
            if (!_v.IsQuiet(DateTime.UtcNow))
            {
                foreach (var frame in frames)
                    Handle(frame);
            }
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
                Send(StatusText, new byte[P.StatusText.Length].U8(P.StatusText.Severity, severity)
                    .Text(P.StatusText.Text, P.StatusText.TextLength, text));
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
            byte[] Timed(int length) => new byte[length].U32(0, _v.TimeBootMs);
            var groundSpeed = Math.Sqrt(_v.Vn * _v.Vn + _v.Ve * _v.Ve);
            var rc = _v.RcNow(now);
            switch (id)
            {
                case Heartbeat:
                    return new byte[P.Heartbeat.Length].U32(P.Heartbeat.CustomMode, _v.Mode)
                        .U8(P.Heartbeat.Type, 2).U8(P.Heartbeat.Autopilot, 3)   // 쿼드콥터, ArduPilot 방언
                        .U8(P.Heartbeat.BaseMode, P.Heartbeat.BaseModeCustomModeEnabled | (_v.Armed ? P.Heartbeat.BaseModeArmed : 0))
                        .U8(P.Heartbeat.SystemStatus, _v.Armed ? 4 : 3).U8(P.Heartbeat.MavlinkVersion, 3);
                case SysStatus:
                    var health = Sensors & ~(_v.Fix < 3 ? FcSensor.Gps : 0) & ~(rc is null ? FcSensor.RcReceiver : 0)
                        & ~(_v.PreArmReasons(now).Count > 0 ? FcSensor.Prearm : 0);
                    return new byte[31].U32(P.SysStatus.SensorsPresent, (uint)Sensors).U32(P.SysStatus.SensorsEnabled, (uint)Sensors)
                        .U32(P.SysStatus.SensorsHealth, (uint)health).U16(P.SysStatus.Load, 310 + _v.Throttle * 200 + Noise(20))
                        .U16(P.SysStatus.VoltageBattery, _v.Battery * 1000).U16(P.SysStatus.CurrentBattery, (0.4 + _v.Throttle * 18 + Noise(0.05)) * 100)
                        .U8(P.SysStatus.BatteryRemaining, Math.Clamp((_v.Battery - 13.2) / 3.6 * 100, 0, 100));
                case GpsRawInt:
                    return new byte[30].U64(0, t * 1e6).I32(P.GpsRawInt.Latitude, _v.Lat).I32(P.GpsRawInt.Longitude, _v.Lon)
                        .I32(P.GpsRawInt.AltitudeMillimetres, _v.AltMm).U16(20, _v.Fix >= 3 ? 90 : 9999).U16(22, _v.Fix >= 3 ? 140 : 9999)   // eph·epv
                        .U16(24, groundSpeed * 100).U16(26, (Math.Atan2(_v.Ve, _v.Vn) * 180 / Math.PI + 360) % 360 * 100)
                        .U8(P.GpsRawInt.FixType, _v.Fix).U8(P.GpsRawInt.SatellitesVisible, _v.Sats);
                case ScaledImu:
                case ScaledImu2:
                    var mag = Magnetometer(now);
                    var imu = Timed(P.ScaledImu2.Length).I16(P.ScaledImu.XAcc, -Math.Sin(_v.Pitch) * 1000 + Noise(8))
                        .I16(P.ScaledImu.YAcc, Math.Sin(_v.Roll) * Math.Cos(_v.Pitch) * 1000 + Noise(8))
                        .I16(P.ScaledImu.ZAcc, -Math.Cos(_v.Roll) * Math.Cos(_v.Pitch) * 1000 + Noise(8))
                        .I16(P.ScaledImu.XGyro, Noise(4)).I16(P.ScaledImu.YGyro, Noise(4)).I16(P.ScaledImu.ZGyro, Noise(4))
                        .I16(P.ScaledImu.XMag, mag.X).I16(P.ScaledImu.YMag, mag.Y).I16(P.ScaledImu.ZMag, mag.Z)
                        .I16(P.ScaledImu2.Temperature, 4100 + 150 * Math.Sin(t / 60));
                    return id == ScaledImu ? imu[..22] : imu;
                case ScaledPressure:
                    return Timed(P.ScaledPressure.Length).F(P.ScaledPressure.PressAbs, 1013.25 - _v.Alt * 0.12 + Noise(0.02))
                        .I16(P.ScaledPressure.Temperature, 2650 + Noise(10));
                case Attitude:
                    return Timed(28).F(P.Attitude.Roll, _v.Roll + 0.01 * Math.Sin(t * 1.3)).F(P.Attitude.Pitch, _v.Pitch + 0.01 * Math.Sin(t * 1.1))
                        .F(P.Attitude.Yaw, _v.Yaw > Math.PI ? _v.Yaw - 2 * Math.PI : _v.Yaw)
                        .F(P.Attitude.RollSpeed, 0.013 * Math.Cos(t * 1.3)).F(P.Attitude.PitchSpeed, 0.011 * Math.Cos(t * 1.1));
                case ServoOutputRaw:
                    var servo = new byte[P.ServoOutputRaw.Length].U32(P.ServoOutputRaw.TimeUsec, (uint)(t * 1e6));
                    for (var motor = 1; motor <= 4; motor++)
                    {
                        servo.U16(P.ServoOutputRaw.Servo(motor), now < _v.MotorUntil
                            ? motor == _v.MotorTest ? 1000 + _v.MotorThrottle * 10 : 1000
                            : _v.Armed ? 1100 + _v.Throttle * 800 + Noise(5) : 1000);
                    }
                    return servo;
                case RcChannels:
                    var channels = Timed(42).U8(P.RcChannels.ChannelCount, rc?.Length ?? 0).U8(P.RcChannels.Rssi, rc is null ? 0 : 200);
                    for (var channel = 1; channel <= 18; channel++)
                        channels.U16(P.RcChannels.Channel(channel), rc is not null && channel <= rc.Length ? rc[channel - 1] : ushort.MaxValue);
                    return channels;
                case VfrHud:
                    return new byte[20].F(P.VfrHud.Airspeed, groundSpeed).F(P.VfrHud.GroundSpeed, groundSpeed).F(P.VfrHud.Altitude, _v.Alt)
                        .F(P.VfrHud.Climb, _v.Climb).I16(P.VfrHud.Heading, _v.Yaw * 180 / Math.PI).U16(P.VfrHud.Throttle, _v.Throttle * 100);
                case Vibration:
                    return new byte[P.Vibration.Length].U64(P.Vibration.TimeUsec, t * 1e6).F(P.Vibration.X, 1.5 + _v.Throttle * 12 + Noise(0.5))
                        .F(P.Vibration.Y, 1.5 + _v.Throttle * 12 + Noise(0.5)).F(P.Vibration.Z, 2.5 + _v.Throttle * 18 + Noise(0.8));
                case LocalPositionNed:
                    return Timed(P.LocalPositionNed.Length).F(P.LocalPositionNed.X, _v.North).F(P.LocalPositionNed.Y, _v.East)
                        .F(P.LocalPositionNed.Z, -_v.Alt).F(P.LocalPositionNed.Vx, _v.Vn).F(P.LocalPositionNed.Vy, _v.Ve).F(P.LocalPositionNed.Vz, -_v.Climb);
                default:
                    var (name, value, noise) = NamedValues[_named++ % NamedValues.Length];
                    return Timed(P.NamedValueFloat.Length).F(P.NamedValueFloat.Value, value + Noise(noise))
                        .Text(P.NamedValueFloat.Name, P.NamedValueFloat.NameLength, name);
            }
        }
    }

    /// <summary>지자기(mGauss) — 평소에는 기수 방향으로 돈 지구 자기장, 나침반 보정 중에는 구 표면을 나선으로 훑는다.</summary>
    private (double X, double Y, double Z) Magnetometer(DateTime now)
    {
        if (_magCalStart is not { } start)
            return (220 * Math.Cos(-_v.Yaw) + HardIron.X, 220 * Math.Sin(-_v.Yaw) + HardIron.Y, 420 + HardIron.Z);
        var elapsed = (now - start).TotalSeconds;
        var z = 1 - 2 * Math.Min(1, elapsed / MagCalDuration.TotalSeconds);
        var r = Math.Sqrt(1 - z * z);
        var sample = (470 * r * Math.Cos(elapsed * 5) + HardIron.X, 470 * r * Math.Sin(elapsed * 5) + HardIron.Y, 470 * z + HardIron.Z);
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
                var index = (int)frame.ReadI16(P.ParamRequestRead.Index);
                if (index < 0)
                    index = _v.IndexOf(frame.ReadString(P.ParamRequestRead.Id, P.ParamRequestRead.IdLength));
                if (index >= 0 && index < _v.Parameters.Count)
                    SendParam(index);
                break;
            case ParamSet when _v.IndexOf(frame.ReadString(P.ParamSet.Id, P.ParamSet.IdLength)) is var set and >= 0:
                _v.SetParameter(set, frame.ReadFloat(P.ParamSet.Value));
                SendParam(set);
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
        lock (_v.Gate)
        {
            Send(ParamValue, new byte[P.ParamValue.Length].F(P.ParamValue.Value, _v.Values[index]).U16(P.ParamValue.Count, _v.Parameters.Count)
                .U16(P.ParamValue.Index, index).Text(P.ParamValue.Id, P.ParamValue.IdLength, _v.Parameters[index].Name)
                .U8(P.ParamValue.Type, MavlinkRequests.ParamTypeReal32));
        }
    }

    private void HandleCommand(MavlinkFrame frame)
    {
        var command = frame.ReadU16(P.CommandLong.Command);
        float Param(int n) => frame.ReadFloat(P.CommandLong.Param(n));
        var armed = _v.Armed;
        Action? after = null;   // ACK 뒤에 할 일
        var result = command switch
        {
            MavCommands.RequestMessage => (uint)Param(1) == AutopilotVersion ? MavResult.Accepted : MavResult.Unsupported,
            MavCommands.PreflightStorage => _v.Options.RefuseSave ? MavResult.Denied : armed ? MavResult.TemporarilyRejected : MavResult.Accepted,
            MavCommands.PreflightRebootShutdown => armed ? MavResult.Denied
                : Param(1) == 1 || (Param(1) == 3 && _enterBootloader is not null) ? MavResult.Accepted : MavResult.Unsupported,
            MavCommands.DoMotorTest => armed ? MavResult.Denied : Param(1) is < 1 or > 4 || Param(2) != 0 ? MavResult.Failed : MavResult.Accepted,
            MavCommands.PreflightCalibration or MavCommands.DoStartMagCal => armed ? MavResult.TemporarilyRejected : MavResult.Accepted,
            MavCommands.DoAcceptMagCal or MavCommands.DoCancelMagCal => MavResult.Accepted,
            _ => MavResult.Unsupported,
        };
        if (command == MavCommands.DoMotorTest && result != MavResult.Accepted)
            _v.Say(4, armed ? "Motor test refused: armed" : $"Motor test refused: motor {Param(1)} not in frame");
        if (result == MavResult.Accepted)
        {
            switch (command)
            {
                case MavCommands.RequestMessage:
                    after = () => Send(AutopilotVersion, BuildVersion());
                    break;
                case MavCommands.PreflightStorage:
                    _v.Save();
                    break;
                case MavCommands.PreflightRebootShutdown:
                    after = Param(1) == 1 ? () => _v.Reboot(TimeSpan.FromSeconds(2)) : _enterBootloader;
                    break;
                case MavCommands.DoMotorTest:
                    lock (_v.Gate)
                        (_v.MotorTest, _v.MotorThrottle, _v.MotorUntil) = ((int)Param(1), Math.Clamp(Param(3), 0, 100), DateTime.UtcNow.AddSeconds(Math.Clamp(Param(4), 0, 10)));
                    _v.Say(6, $"Motor test: motor {Param(1)} {Param(3):F0}% {Param(4):F1}s");
                    break;
                case MavCommands.PreflightCalibration:
                    _v.Say(6, "Calibration successful");
                    break;
                case MavCommands.DoStartMagCal:
                    (_magCalStart, _magAutosave, _nextMagProgress) = (DateTime.UtcNow, Param(3) != 0, default);
                    _magSamples.Clear();
                    break;
                case MavCommands.DoCancelMagCal:
                    _magCalStart = null;
                    break;
            }
        }

        // 8·9 = target_system·target_component
        Send(CommandAck, new byte[10].U16(P.CommandAck.Command, command).U8(P.CommandAck.Result, (byte)result)
            .U8(8, frame.SystemId).U8(9, frame.ComponentId));
        after?.Invoke();
    }

    private byte[] BuildVersion() =>
        new byte[P.AutopilotVersion.Length].U64(P.AutopilotVersion.Capabilities, P.AutopilotVersion.CapabilityFtp)
            .U64(P.AutopilotVersion.Uid, 0x5349_544C_0000_0000UL | (uint)_v.Options.BasePort)
            .U32(P.AutopilotVersion.FlightSwVersion, (1u << 24) | ((uint)_v.ProtocolRevision << 16))
            .U16(P.AutopilotVersion.ProductId, P.AutopilotVersion.ProductDock)
            .Text(P.AutopilotVersion.FlightCustomVersion, P.AutopilotVersion.FlightCustomVersionLength, "sitl")
            .Text(P.AutopilotVersion.OsCustomVersion, P.AutopilotVersion.OsCustomVersionLength, "FC_SITL");

    /// <summary>나침반 보정 — 5 Hz MAG_CAL_PROGRESS, 끝나면 받은 표본의 중심(하드아이언)과 반지름 편차(fitness)로 MAG_CAL_REPORT.</summary>
    private void MagCalStep(DateTime now, TimeSpan elapsed)
    {
        _nextMagProgress = now + TimeSpan.FromMilliseconds(200);
        var fraction = Math.Min(1, elapsed / MagCalDuration);
        if (fraction < 1 || _magSamples.Count < 10)
        {
            var (x, y, z) = _magSamples.Count > 0 ? _magSamples[^1] : (HardIron.X, HardIron.Y, HardIron.Z + 1);
            var p = new byte[P.MagCalProgress.Length].F(P.MagCalProgress.DirectionX, x - HardIron.X)
                .F(P.MagCalProgress.DirectionY, y - HardIron.Y).F(P.MagCalProgress.DirectionZ, z - HardIron.Z)
                .U8(P.MagCalProgress.CalMask, 1).U8(P.MagCalProgress.CalStatus, fraction < 0.5 ? 2 : 3)   // 2·3 = 첫째·둘째 단계
                .U8(P.MagCalProgress.Attempt, 1).U8(P.MagCalProgress.CompletionPct, fraction * 100);
            for (var bit = 0; bit < (int)(fraction * 80); bit++)
                p[P.MagCalProgress.CompletionMask + bit / 8] |= (byte)(1 << (bit % 8));
            Send(MagCalProgress, p);
            return;
        }

        double Center(Func<(double X, double Y, double Z), double> axis) => (_magSamples.Min(axis) + _magSamples.Max(axis)) / 2;
        var center = (X: Center(s => s.X), Y: Center(s => s.Y), Z: Center(s => s.Z));
        var distances = _magSamples.Select(s => Math.Sqrt(Math.Pow(s.X - center.X, 2) + Math.Pow(s.Y - center.Y, 2) + Math.Pow(s.Z - center.Z, 2))).ToList();
        var radius = distances.Average();
        var fitness = Math.Sqrt(distances.Average(d => Math.Pow(d - radius, 2)));
        var success = fitness < 50;
        if (success && _magAutosave)
        {
            _v.StoreCalibration("COMPASS_OFS_X", -center.X);
            _v.StoreCalibration("COMPASS_OFS_Y", -center.Y);
            _v.StoreCalibration("COMPASS_OFS_Z", -center.Z);
        }
        Send(MagCalReport, new byte[P.MagCalReport.Length].F(P.MagCalReport.Fitness, fitness)
            .F(P.MagCalReport.OfsX, -center.X).F(P.MagCalReport.OfsY, -center.Y).F(P.MagCalReport.OfsZ, -center.Z)
            .U8(P.MagCalReport.CalMask, 1).U8(P.MagCalReport.CalStatus, success ? 4 : 5)   // MAG_CAL_SUCCESS·FAILED
            .U8(P.MagCalReport.Autosaved, success && _magAutosave ? 1 : 0));
        _magCalStart = null;
    }

    /// <summary>MAV_FTP — <c>@PARAM/param.pck</c>(ParamPack 형식, <c>?withdefaults=1</c>이면 기본값 포함)의 열기·읽기·닫기만.</summary>
    private void HandleFtp(MavlinkFrame frame)
    {
        var opcode = (MavFtpOpcode)frame.ReadU8(P.FileTransferProtocol.Opcode);
        var offset = frame.ReadU32(P.FileTransferProtocol.Offset);
        void Reply(bool ack, ReadOnlySpan<byte> data)
        {
            var p = new byte[P.FileTransferProtocol.Length].U8(P.FileTransferProtocol.TargetSystem, frame.SystemId)
                .U8(P.FileTransferProtocol.TargetComponent, frame.ComponentId)
                .U16(P.FileTransferProtocol.SeqNumber, frame.ReadU16(P.FileTransferProtocol.SeqNumber) + 1)
                .U8(P.FileTransferProtocol.Session, frame.ReadU8(P.FileTransferProtocol.Session))
                .U8(P.FileTransferProtocol.Opcode, (byte)(ack ? MavFtpOpcode.Ack : MavFtpOpcode.Nak)).U8(P.FileTransferProtocol.Size, data.Length)
                .U8(P.FileTransferProtocol.ReqOpcode, (byte)opcode).U32(P.FileTransferProtocol.Offset, offset);
            data.CopyTo(p.AsSpan(P.FileTransferProtocol.Data));
            Send(FileTransferProtocol, p);
        }
        void Nak(MavFtpError error) => Reply(false, [(byte)error]);

        var path = frame.ReadString(P.FileTransferProtocol.Data, Math.Min((int)frame.ReadU8(P.FileTransferProtocol.Size), P.FileTransferProtocol.DataLength));
        switch (opcode)
        {
            case var _ when _v.Options.NoFtp:
                Nak(MavFtpError.Fail);
                break;
            case MavFtpOpcode.OpenFileRO when path.StartsWith("@PARAM/param.pck", StringComparison.Ordinal):
                _file = _v.BuildParamPack(path.Contains("withdefaults=1", StringComparison.Ordinal));
                Reply(true, BitConverter.GetBytes((uint)_file.Length));
                break;
            case MavFtpOpcode.OpenFileRO:
                Nak(MavFtpError.FileNotFound);
                break;
            case MavFtpOpcode.ReadFile when _file is null:
                Nak(MavFtpError.InvalidSession);
                break;
            case MavFtpOpcode.ReadFile when offset >= _file!.Length:
                Nak(MavFtpError.EndOfFile);
                break;
            case MavFtpOpcode.ReadFile:
                Reply(true, _file.AsSpan((int)offset, Math.Min(P.FileTransferProtocol.DataLength, _file.Length - (int)offset)));
                break;
            case MavFtpOpcode.TerminateSession or MavFtpOpcode.ResetSessions:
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
        // 로그가 없으면 num_logs 0인 항목 하나로 알린다
        foreach (var (id, time, data) in logs.Count == 0 ? [(0, 0, [])] : logs.Where(l => l.Id >= first && l.Id <= last))
        {
            Send(LogEntry, new byte[P.LogEntry.Length].U32(P.LogEntry.TimeUtc, time).U32(P.LogEntry.Size, (uint)data.Length)
                .U16(P.LogEntry.Id, id).U16(P.LogEntry.NumLogs, logs.Count).U16(P.LogEntry.LastLogNum, logs.Count == 0 ? 0 : logs[^1].Id));
        }
    }

    /// <summary>LOG_REQUEST_DATA — 요청한 범위를 90바이트씩 LOG_DATA로. 범위가 로그 끝을 넘으면 count 0인 것 하나.</summary>
    private void HandleLogData(MavlinkFrame frame)
    {
        var id = frame.ReadU16(P.LogRequestData.Id);
        byte[]? data;
        lock (_v.Gate) data = _v.Logs.FirstOrDefault(l => l.Id == id).Data;
        if (data is null)
            return;
        var at = (int)Math.Min(data.Length, frame.ReadU32(P.LogRequestData.Offset));
        var end = (int)Math.Min(data.Length, (long)at + frame.ReadU32(P.LogRequestData.Count));
        do
        {
            var count = Math.Min(P.LogData.DataLength, end - at);
            var p = new byte[P.LogData.Length].U32(P.LogData.Offset, (uint)at).U16(P.LogData.Id, id).U8(P.LogData.Count, count);
            data.AsSpan(at, count).CopyTo(p.AsSpan(P.LogData.Data));
            Send(LogData, p);
            at += count;
        } while (at < end);
    }
}

/// <summary>페이로드 칸 쓰기 — 리틀 엔디언, 이어 쓸 수 있게 배열을 돌려준다.</summary>
static class PayloadWriting
{
    public static byte[] U8(this byte[] p, int at, double value) => p.Set(at, (byte)Math.Clamp(value, 0, byte.MaxValue));
    public static byte[] U16(this byte[] p, int at, double value) => p.Set(at, (ushort)Math.Clamp(value, 0, ushort.MaxValue));
    public static byte[] I16(this byte[] p, int at, double value) => p.Set(at, (short)Math.Clamp(value, short.MinValue, short.MaxValue));
    public static byte[] U32(this byte[] p, int at, uint value) => p.Set(at, value);
    public static byte[] I32(this byte[] p, int at, int value) => p.Set(at, value);
    public static byte[] U64(this byte[] p, int at, double value) => p.Set(at, (ulong)value);
    public static byte[] F(this byte[] p, int at, double value) => p.Set(at, (float)value);

    public static byte[] Text(this byte[] p, int at, int length, string text)
    {
        MavlinkFrameWriter.WriteFixedString(p.AsSpan(at, length), text);
        return p;
    }

    private static byte[] Set<T>(this byte[] p, int at, T value) where T : unmanaged
    {
        MemoryMarshal.Write(p.AsSpan(at), in value);   // 리틀 엔디언 기계에서만 돈다(x64·arm64)
        return p;
    }
}
