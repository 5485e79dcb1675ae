using System.Globalization;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.Core;

/// <summary>
/// 시스템 카드 표시 서식. 계기는 보드가 건네준 수치(기준·Hz·% 처럼 이미 산출된 값)만 표시한다.
/// </summary>
public static class SystemCardFormat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>CPU 사용률(%). </summary>
    public static string Cpu(double? percent)
    {
        // Null, NaN and infinity all show the dash.
        if (percent is not { } p || !double.IsFinite(p)) return "—";
        return p.ToString("0.#", Inv) + " %";
    }

    /// <summary>컨트롤러 주기. </summary>
    public static string ControlHz(double? hz)
    {
        if (hz is not { } h || !double.IsFinite(h)) return "—";
        return h.ToString("0.#", Inv) + " Hz";
    }

    /// <summary>
    /// 컨트롤러 한 주기의 연산 시간(µs), 마지막 주기와 최대.
    /// 최대가 보이지 않으면 한 번 튄 주기가 묻힌다.
    /// </summary>
    public static string ControlTime(double? us, double? usMax)
    {
        if (us is not { } u || !double.IsFinite(u)) return "—";
        var s = u.ToString("0", Inv) + " µs";
        if (usMax is not { } m || !double.IsFinite(m)) return s;
        return s + " (최대 " + m.ToString("0", Inv) + ")";
    }

    /// <summary>Hz와 연산 시간을 하나의 SYS 항목으로 표시하는 서식.</summary>
    public static string ControlLoop(double? hz, double? us, double? usMax)
    {
        var rate = ControlHz(hz);
        var time = ControlTime(us, usMax);
        // This match relies on both formatters returning exactly "—" when a value is missing.
        return (rate, time) switch
        {
            ("—", "—") => "—",
            ("—", _) => time,
            (_, "—") => rate,
            _ => rate + " · " + time,
        };
    }

    /// <summary>방위(0…359 정수).</summary>
    public static double Heading(double degrees)
    {
        // 음수를 보정한다(360이면 0).
        var v = Math.Round(degrees) % 360;
        // Rounding happens before wrapping. 359.6 becomes 360 and then 0, and -90.4 becomes -90
        // and then 270.
        return v < 0 ? v + 360 : v;
    }

    /// <summary>IMU 샘플링 + 손실 + 온도. </summary>
    public static string Imu(double? sampleHz, double? lost, double? temperature)
    {
        var parts = new List<string>(3);
        if (sampleHz is { } s && double.IsFinite(s)) parts.Add(ImuSamplingFormat.Rate(s, null));
        if (lost is { } l && double.IsFinite(l)) parts.Add("손실 " + ImuSamplingFormat.Lost(l));
        if (temperature is { } t && double.IsFinite(t))
            parts.Add(t.ToString("0.0", Inv) + " °C");
        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    public const double CpuTemperatureWarnCelsius = 75;
    public const double CpuTemperatureDangerCelsius = 85;

    public static string CpuTemperature(double? celsius)
    {
        return celsius is not { } t || !double.IsFinite(t)
            ? "—"
            : t.ToString("0.0", Inv) + " °C";
    }

    public static string CpuWithTemperature(double? percent, double? celsius)
    {
        return celsius is not { } t || !double.IsFinite(t)
            ? Cpu(percent)
            : Cpu(percent) + " · " + CpuTemperature(t);
    }

    public static int CpuTemperatureLevel(double? celsius)
    {
        // A missing reading gives level 0, the same as normal. 75 °C gives 1 and 85 °C gives 2,
        // both inclusive.
        return celsius is not { } t || !double.IsFinite(t) ? 0
            : t >= CpuTemperatureDangerCelsius ? 2
            : t >= CpuTemperatureWarnCelsius ? 1 : 0;
    }

    /// <summary>기압계: 온도는 표시만 덧붙인다.</summary>
    public static string Baro(double? hPa, double? temperature, FcSensorState state)
    {
        // Absent wins even when a pressure value is present.
        if (state == FcSensorState.Absent) return "없음";
        if (hPa is not { } p || !double.IsFinite(p)) return "—";
        var s = p.ToString("0.0", Inv) + " hPa";
        if (temperature is { } t && double.IsFinite(t))
            s += " · " + t.ToString("0", Inv) + " °C";
        return s;
    }

    /// <summary>자력계: 세기·방위가 화면에서 갈라지지 않게 한 셀에 묶는다. 방위는 정수로 표시한다.</summary>
    public static string Mag(double? gauss, FcSensorState state, double? headingDegrees = null, double? celsius = null)
    {
        if (state == FcSensorState.Absent) return "없음";
        var s = gauss is { } g && double.IsFinite(g) ? g.ToString("0.00", Inv) + " G" : "—";
        // The heading goes in front of the strength. With no strength the cell reads "방위 90° · —".
        if (headingDegrees is { } h && double.IsFinite(h)) s = "방위 " + Heading(h).ToString("0", Inv) + "° · " + s;
        if (celsius is { } c && double.IsFinite(c)) s += " · " + c.ToString("0.0", Inv) + " °C";
        // Absent has already returned, so any other state gets no label.
        var label = state switch
        {
            FcSensorState.Disabled => "사용 안 함",
            FcSensorState.Healthy => "사용",
            FcSensorState.Unhealthy => "사용 · 비정상",
            _ => null,
        };
        return label is null ? s : s + " · " + label;
    }

    /// <summary>GPS: 위성 수는 fix 판단에 쓰지 않고 표시에만 쓴다.</summary>
    public static string Gps(double? fixType, double? satellites, FcSensorState state)
    {
        // The state only matters when there is no fix type. Once a value exists, it alone decides
        // the text.
        if (fixType is not { } f)
        {
            return state switch
            {
                FcSensorState.Disabled => "—",
                FcSensorState.Absent => "없음 또는 fix 없음",
                _ => "fix 없음",
            };
        }
        // Zero and negative values count as no GPS.
        if (f < 1) return "없음";
        // 값·의미는 MAVLink GPS_FIX_TYPE을 따른다(2D·3D·DGPS·RTK).
        if (f <= 1) return "fix 없음";
        // The cast truncates, so 2.7 reads as "2D fix" and 1.5 reads as "fix 1".
        var kind = (int)f switch
        {
            2 => "2D fix",
            3 => "3D fix",
            4 => "DGPS",
            5 => "RTK float",
            6 => "RTK fixed",
            var other => "fix " + other.ToString(Inv),
        };
        // The satellite count is truncated toward zero.
        return satellites is { } sat && double.IsFinite(sat)
            ? kind + " · " + ((int)sat).ToString(Inv) + "개"
            : kind;
    }

    /// <summary>RC 입력. 신호 없음은 노출하지만 조종 점검을 대체하지 않는다.</summary>
    public static string Rc(FcSensorState state) => state switch
    {
        FcSensorState.Healthy => "정상",
        FcSensorState.Unhealthy => "신호 없음",
        FcSensorState.Absent => "없음",
        FcSensorState.Disabled => "사용 안 함",
        _ => "—",
    };

    /// <summary>
    /// 센서 상태의 서술(= 순수 함수).
    /// </summary>
    public static string StateLabel(FcSensorState state) => state switch
    {
        FcSensorState.Healthy => "정상",
        FcSensorState.Unhealthy => "경고",
        FcSensorState.Absent => "없음",
        FcSensorState.Disabled => "사용 안 함",
        _ => "모름",
    };

    /// <summary>
    /// 마커 툴팁에 덧붙일 IMU 조각 — 비정상인 축(둘 다면 둘 다)의 문구.
    /// 둘 다 비정상이 아니면 <c>null</c>이다.
    /// </summary>
    public static string? ImuDotDetail(FcSensorState gyro, FcSensorState accel)
    {
        // Only Unhealthy counts. Absent or Disabled axes add no text.
        var g = gyro == FcSensorState.Unhealthy;
        var a = accel == FcSensorState.Unhealthy;
        return (g, a) switch
        {
            (true, true) => GyroUnhealthyText + " · " + AccelUnhealthyText,
            (true, false) => GyroUnhealthyText,
            (false, true) => AccelUnhealthyText,
            _ => null,
        };
    }

    /// <summary>측정 불가 호버 라벨의 정본 문구(자이로).</summary>
    public const string GyroUnhealthyText = "자이로: 부팅 시 자이로 보정 실패 또는 IMU 속도 낮음";

    /// <summary>측정 불가 호버 라벨의 정본 문구(가속도).</summary>
    public const string AccelUnhealthyText = "가속도: 레벨 보정 안 됨 또는 IMU 속도 낮음";

    /// <summary>두 상태를 표시용으로 결합한다. 비정상이 우선한다.</summary>
    public static FcSensorState Combine(FcSensorState first, FcSensorState second)
    {
        // Order matters. (Healthy, Absent) gives Healthy, while (Absent, Healthy) gives Absent.
        if (first == FcSensorState.Unhealthy || second == FcSensorState.Unhealthy)
            return FcSensorState.Unhealthy;
        // 어느 쪽이든 정상이 아니면 첫째 상태를 따른다.
        if (first != FcSensorState.Healthy || second != FcSensorState.Healthy) return first;
        return FcSensorState.Healthy;
    }
}
