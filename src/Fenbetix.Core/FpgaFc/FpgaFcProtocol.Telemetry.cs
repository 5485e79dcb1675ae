/*
 * Turns incoming MAVLink frames into named telemetry channel values with units. TelemetryOf
 * switches on the message id, reads fields through the frame's typed readers and converts wire
 * units to display units. Values that a message marks as unknown or unused are skipped instead of
 * emitted. SCALED_IMU and SCALED_IMU2 share ImuSamples, which reads both with SCALED_IMU offsets.
 * The methods are iterators, so nothing is read until the caller enumerates them, and a message id
 * not listed yields an empty sequence.
 */
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

public sealed partial class FpgaFcProtocol
{
    /// <summary>
    /// Used to convert accelerations in milli-g to m/s².
    /// </summary>
    private const double StandardGravity = 9.80665;
    /// <summary>
    /// Multiplying radians by this gives degrees: 1 rad is about 57.2958°.
    /// </summary>
    private const double DegreesPerRadian = 180.0 / Math.PI;

    /// <summary>NAMED_VALUE_FLOAT 이름 → 텔레메트리 채널과 단위.</summary>
    private static readonly Dictionary<string, (string Channel, string Unit)> NamedValueChannels = new()
    {
        ["CTRL_HZ"] = ("sys.ctrl_hz", "Hz"),
        ["CTRL_US"] = ("sys.ctrl_us", "us"),
        ["CTRL_USMAX"] = ("sys.ctrl_usmax", "us"),
        ["IMU_SHZ"] = ("sys.imu_shz", "Hz"),
        ["IMU_LOST"] = ("sys.imu_lost", ""),
        ["IMU1_SHZ"] = ("sys.imu1_shz", "Hz"),
        ["IMU1_LOST"] = ("sys.imu1_lost", ""),
        ["IMU_TEMP"] = ("temp.imu", "°C"),
        ["MAG_TEMP"] = ("temp.mag", "°C"),
        ["FPGA_TEMP"] = ("sys.cpu_temp", "°C"),
    };

    /// <summary>프레임 하나를 텔레메트리 채널 값으로 푼다. 모르는 메시지는 값이 없다.</summary>
    private static IEnumerable<(string Channel, double Value, string Unit)> TelemetryOf(MavlinkFrame frame)
    {
        switch (frame.MessageId)
        {
            case MavlinkMessageIds.Attitude:
                // ATTITUDE angles arrive in radians: 0.5 rad becomes about 28.65°.
                yield return ("att.roll", frame.ReadFloat(MavlinkPayloads.Attitude.Roll) * DegreesPerRadian, "°");
                yield return ("att.pitch", frame.ReadFloat(MavlinkPayloads.Attitude.Pitch) * DegreesPerRadian, "°");
                yield return ("att.yaw", frame.ReadFloat(MavlinkPayloads.Attitude.Yaw) * DegreesPerRadian, "°");
                break;
            case MavlinkMessageIds.VfrHud:
                yield return ("hud.groundspeed", frame.ReadFloat(MavlinkPayloads.VfrHud.GroundSpeed), "m/s");
                yield return ("hud.alt", frame.ReadFloat(MavlinkPayloads.VfrHud.Altitude), "m");
                yield return ("hud.climb", frame.ReadFloat(MavlinkPayloads.VfrHud.Climb), "m/s");
                yield return ("hud.throttle", frame.ReadU16(MavlinkPayloads.VfrHud.Throttle), "%");
                break;
            case MavlinkMessageIds.RcChannels:
                // The advertised count is capped at 18, so a larger count cannot read past the
                // channel fields.
                var channelCount = Math.Min(18, (int)frame.ReadU8(MavlinkPayloads.RcChannels.ChannelCount));
                for (var channel = 1; channel <= channelCount; channel++)
                {
                    var raw = frame.ReadU16(MavlinkPayloads.RcChannels.Channel(channel));
                    // 65535 is MAVLink's marker for an unused channel and produces no value.
                    if (raw != ushort.MaxValue)
                        yield return ($"rc.ch{channel}", raw, "us");
                }
                break;
            case MavlinkMessageIds.ServoOutputRaw:
                // All 16 slots are read every time.
                for (var servo = 1; servo <= 16; servo++)
                {
                    // 0은 쓰지 않는 출력(9-16은 확장 필드라 없으면 0으로 읽힌다).
                    var raw = frame.ReadU16(MavlinkPayloads.ServoOutputRaw.Servo(servo));
                    if (raw != 0)
                        yield return ($"servo.out{servo}", raw, "us");
                }
                break;
            case MavlinkMessageIds.SysStatus:
                var millivolts = frame.ReadU16(MavlinkPayloads.SysStatus.VoltageBattery);
                if (millivolts != ushort.MaxValue)
                    yield return ("bat.voltage", millivolts / 1000.0, "V");
                var centiamps = frame.ReadI16(MavlinkPayloads.SysStatus.CurrentBattery);
                // Current arrives in centiamps, with -1 meaning unknown: 1550 becomes 15.5 A.
                if (centiamps != -1)
                    yield return ("bat.current", centiamps / 100.0, "A");
                var remaining = frame.ReadI8(MavlinkPayloads.SysStatus.BatteryRemaining);
                // A value of -1 means the remaining charge is unknown.
                if (remaining != -1)
                    yield return ("bat.remaining", remaining, "%");
                // Load is in tenths of a percent and is always emitted: 457 becomes 45.7%.
                yield return ("sys.cpu", frame.ReadU16(MavlinkPayloads.SysStatus.Load) / 10.0, "%");
                break;
            case MavlinkMessageIds.GpsRawInt:
                yield return ("gps.fix", frame.ReadU8(MavlinkPayloads.GpsRawInt.FixType), "");
                yield return ("gps.sats", frame.ReadU8(MavlinkPayloads.GpsRawInt.SatellitesVisible), "");
                // Latitude and longitude arrive as degrees times 10^7: 123456789 becomes
                // 12.3456789°.
                yield return ("gps.lat", frame.ReadI32(MavlinkPayloads.GpsRawInt.Latitude) / 1e7, "°");
                yield return ("gps.lon", frame.ReadI32(MavlinkPayloads.GpsRawInt.Longitude) / 1e7, "°");
                break;
            case MavlinkMessageIds.ScaledImu:
                foreach (var sample in ImuSamples(frame, "imu"))
                    yield return sample;
                // The axes are held as doubles so the sum of three squares cannot overflow int
                // range.
                double magX = frame.ReadI16(MavlinkPayloads.ScaledImu.XMag);
                double magY = frame.ReadI16(MavlinkPayloads.ScaledImu.YMag);
                double magZ = frame.ReadI16(MavlinkPayloads.ScaledImu.ZMag);
                // mGauss → Gauss.
                yield return ("mag.x", magX / 1000, "G");
                yield return ("mag.y", magY / 1000, "G");
                yield return ("mag.z", magZ / 1000, "G");
                // Field strength is the vector length: (300, 400, 0) mG gives 500 mG, emitted as
                // 0.5 G.
                yield return ("mag.field", Math.Sqrt(magX * magX + magY * magY + magZ * magZ) / 1000, "G");
                break;
            case MavlinkMessageIds.ScaledImu2:
                foreach (var sample in ImuSamples(frame, "imu1"))
                    yield return sample;
                // Temperature arrives in hundredths of a degree: 2534 becomes 25.34 °C.
                yield return ("imu1.temp", frame.ReadI16(MavlinkPayloads.ScaledImu2.Temperature) / 100.0, "°C");
                break;
            case MavlinkMessageIds.ScaledPressure:
                // Absolute pressure is already in hPa and passes through unchanged.
                yield return ("baro.press", frame.ReadFloat(MavlinkPayloads.ScaledPressure.PressAbs), "hPa");
                yield return ("temp.baro", frame.ReadI16(MavlinkPayloads.ScaledPressure.Temperature) / 100.0, "°C");
                break;
            case MavlinkMessageIds.Vibration:
                yield return ("vibe.x", frame.ReadFloat(MavlinkPayloads.Vibration.X), "rad/s");
                yield return ("vibe.y", frame.ReadFloat(MavlinkPayloads.Vibration.Y), "rad/s");
                yield return ("vibe.z", frame.ReadFloat(MavlinkPayloads.Vibration.Z), "rad/s");
                break;
            case MavlinkMessageIds.LocalPositionNed:
                yield return ("pos.n", frame.ReadFloat(MavlinkPayloads.LocalPositionNed.X), "m");
                yield return ("pos.e", frame.ReadFloat(MavlinkPayloads.LocalPositionNed.Y), "m");
                // NED z points down, so it is negated to give height and climb rate upward; north
                // and east pass through.
                yield return ("pos.up", -frame.ReadFloat(MavlinkPayloads.LocalPositionNed.Z), "m");
                yield return ("pos.vn", frame.ReadFloat(MavlinkPayloads.LocalPositionNed.Vx), "m/s");
                yield return ("pos.ve", frame.ReadFloat(MavlinkPayloads.LocalPositionNed.Vy), "m/s");
                yield return ("pos.vup", -frame.ReadFloat(MavlinkPayloads.LocalPositionNed.Vz), "m/s");
                break;
            case MavlinkMessageIds.NamedValueFloat:
                var name = frame.ReadString(MavlinkPayloads.NamedValueFloat.Name, MavlinkPayloads.NamedValueFloat.NameLength);
                // Names not in the table produce nothing, and the lookup uses the dictionary's
                // default case-sensitive comparison.
                if (NamedValueChannels.TryGetValue(name, out var named))
                    yield return (named.Channel, frame.ReadFloat(MavlinkPayloads.NamedValueFloat.Value), named.Unit);
                break;
        }
    }

    /// <summary>SCALED_IMU·SCALED_IMU2의 가속도(mg → m/s²)와 자이로(mrad/s → °/s). 두 메시지의 배치가 같다.</summary>
    private static IEnumerable<(string Channel, double Value, string Unit)> ImuSamples(MavlinkFrame frame, string prefix)
    {
        // 1000 mg is one standard gravity, so a reading of 1000 gives 9.80665 m/s².
        yield return ($"{prefix}.acc_x", frame.ReadI16(MavlinkPayloads.ScaledImu.XAcc) * StandardGravity / 1000, "m/s²");
        yield return ($"{prefix}.acc_y", frame.ReadI16(MavlinkPayloads.ScaledImu.YAcc) * StandardGravity / 1000, "m/s²");
        yield return ($"{prefix}.acc_z", frame.ReadI16(MavlinkPayloads.ScaledImu.ZAcc) * StandardGravity / 1000, "m/s²");
        // Rates in mrad/s are divided by 1000 and then converted: 1000 gives about 57.3 °/s.
        yield return ($"{prefix}.gyro_x", frame.ReadI16(MavlinkPayloads.ScaledImu.XGyro) / 1000.0 * DegreesPerRadian, "°/s");
        yield return ($"{prefix}.gyro_y", frame.ReadI16(MavlinkPayloads.ScaledImu.YGyro) / 1000.0 * DegreesPerRadian, "°/s");
        yield return ($"{prefix}.gyro_z", frame.ReadI16(MavlinkPayloads.ScaledImu.ZGyro) / 1000.0 * DegreesPerRadian, "°/s");
    }
}
