using static Fenbetix.Core.Setup.SetupCatalog;

namespace Fenbetix.Core.Setup;

/// <summary>배터리 설정에서 쓰는 계산식.</summary>
public static class BatteryMath
{
    /// <summary>
    /// Readings under these limits make the calibration methods return null. Voltage scales with
    /// measured/shown: multiplier 10, shown 12, measured 12.6 gives 10.5.
    /// </summary>
    public const double MinCalibrationVolts = 1.0;
    /// <summary>
    /// The shunt scales inversely, with shown/measured: 0.5 with shown 20 and measured 25 gives
    /// 0.4.
    /// </summary>
    public const double MinCalibrationAmps = 0.5;

    /// <summary>총 전압을 Cell 수로 나눈다.</summary>
    public static double? CalculateCellVoltage(double totalVoltage, double cellCount)
    {
        // NaN fails every comparison, so it needs its own test here. A fractional cellCount
        // passes: 16.8 V over 4 cells gives 4.2.
        if (cellCount <= 0 || double.IsNaN(cellCount) || double.IsInfinity(cellCount)) return null;
        if (totalVoltage <= 0 || double.IsNaN(totalVoltage) || double.IsInfinity(totalVoltage)) return null;
        return totalVoltage / cellCount;
    }

    /// <summary>경고 전압이 위험 전압 이하이면 오류 메시지를, 아니면 null을 돌려준다.</summary>
    public static string? ValidateVoltageThresholds(double lowVolt, double crtVolt)
        => lowVolt > 0 && crtVolt > 0 && lowVolt <= crtVolt ? "경고 전압이 위험 전압보다 높아야 합니다" : null;

    /// <summary>
    /// Thresholds count as valid while either one is zero or below. Only two positive values with
    /// low at or under critical are rejected, so equal values fail.
    /// </summary>
    public static bool AreVoltageThresholdsValid(double lowVolt, double crtVolt) => ValidateVoltageThresholds(lowVolt, crtVolt) is null;

    /// <summary>현재 배율과 기기 표시값·실측값으로 다시 구하는 전압 배율.</summary>
    public static double? CalibratedVoltMult(double currentMult, double shownVolts, double measuredVolts)
        => IsPositive(currentMult) && shownVolts >= MinCalibrationVolts && measuredVolts >= MinCalibrationVolts
            && !double.IsInfinity(shownVolts) && !double.IsInfinity(measuredVolts)
                ? Math.Round(currentMult * measuredVolts / shownVolts, 3) : null;

    /// <summary>현재 션트 저항값과 기기 표시값·실측값으로 다시 구하는 션트.</summary>
    public static double? CalibratedShunt(double currentShunt, double shownAmps, double measuredAmps)
        => IsPositive(currentShunt) && shownAmps >= MinCalibrationAmps && measuredAmps >= MinCalibrationAmps
            && !double.IsInfinity(shownAmps) && !double.IsInfinity(measuredAmps)
                ? Math.Round(currentShunt * shownAmps / measuredAmps, 3) : null;

    /// <summary>
    /// NaN also returns false, because NaN &gt; 0 is false.
    /// </summary>
    private static bool IsPositive(double value) => value > 0 && !double.IsInfinity(value);
}

/// <summary>배터리 모니터 선택지.</summary>
public static class BatteryMonitorChoices
{
    /// <summary>배터리 모니터 선택지.</summary>
    public static IReadOnlyList<FailsafeOption> Options { get; } =
    [
        new(BatteryMonitor.None, "끔"), new(BatteryMonitor.AnalogVoltageOnly, "전압만 (보드 내장 ADC)"), new(BatteryMonitor.Ina226, "INA226 (전압·전류)"),
    ];
}

/// <summary>배터리 설정창의 라이브 추정값 계산에 필요한 입력값.</summary>
public sealed record BatteryInputs
{
    /// <summary>펌웨어 시스템 상태.</summary>
    public FpgaFc.FcSystemStatus SystemStatus { get; init; }

    /// <summary>읽어온 배터리 전압.</summary>
    public double? ChannelVolts { get; init; }

    /// <summary>읽어온 배터리 전류.</summary>
    public double? ChannelAmps { get; init; }

    /// <summary>펌웨어가 계산한 잔량.</summary>
    public double? ChannelRemaining { get; init; }

    /// <summary>현재 배터리Cell 수.</summary>
    public double? Cells { get; init; }

    /// <summary>저전압 경고값.</summary>
    public double? LowVolts { get; init; }

    /// <summary>위험 전압값.</summary>
    public double? CriticalVolts { get; init; }
}
