using System.Globalization;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.Core.Setup;

/// <summary>
/// 배터리 표시줄의 판단 결과. 전압, 셀당 전압(셀 수와 함께), 전류, 잔량, 그리고 어떤 조건인지를 담는다.
/// </summary>
/// <remarks>
/// 문자열 필드(<see cref="VoltageText"/>, <see cref="PerCellText"/>,
/// <see cref="CurrentText"/>, <see cref="RemainingText"/>, <see cref="StatusText"/>)는
/// 값이 없는 자리를 <c>"—"</c>로 담는다. UI는 계산 없이 이 값을 Text에 넣는다. 수치는 <c>Volts</c>에도
/// 둔다.
///
/// 표시 조건에 따른 형식:
/// <list type="bullet">
/// <item><see cref="BatteryCondition.NoMonitor"/>: 모니터 없음. 항목을 비우고 "모니터 없음"을 보여 준다.</item>
/// <item><see cref="BatteryCondition.NotConnected"/>: 센서는 있지만 배터리가 연결되지 않았다. 항목을 비우고
/// "배터리 없음"을 보여 준다.</item>
/// <item><see cref="BatteryCondition.NoData"/>: 값을 읽지 못했다. 항목을 비우고 "—"를 보여 준다.</item>
/// <item>읽음(0 V, 정상, 낮음, 위험, 판정 기준 없음): 전압과 셀당 전압 항목을 보여 준다.</item>
/// </list>
/// </remarks>
public sealed record BatteryReport(
    BatteryCondition Condition,
    double? Volts,
    string VoltageText,
    string PerCellText,
    string CurrentText,
    string RemainingText,
    string StatusText,
    string Hint)
{
    /// <summary>배터리 값을 읽은 상태이다. 모니터 없음, 배터리 없음, 값 없음이 아닌 경우이다.</summary>
    public bool HasMonitor => Condition is not (BatteryCondition.NoData or BatteryCondition.NoMonitor or BatteryCondition.NotConnected);

    /// <summary>표시줄을 붉게 칠할 상황이다(0 V, 낮음, 위험).</summary>
    public bool IsWarning => Condition is BatteryCondition.ZeroVolts or BatteryCondition.Low or BatteryCondition.Critical;
}

/// <summary>
/// 배터리 읽기의 판단과 문구를 만든다. 셀당 전압 계산은 <see cref="BatteryMath"/>에 맡긴다. 이 클래스는 그 결과를 엮어
/// 화면 문구로 만든다.
/// </summary>
/// <remarks>
/// UI에도 IO에도 닿지 않는 순수 정적 클래스이다.
/// </remarks>
public static class BatteryReadout
{
    /// <summary>
    /// Invariant culture keeps the decimal separator a '.' whatever the user's locale, so 12.6 V
    /// always reads "12.60 V".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>배터리 없이 USB 전원으로만 연결된 상태의 문구.</summary>
    public const string NotConnectedText = "배터리 없음 · USB 전원";

    /// <summary>0 V 표시줄의 안내 한 줄. USB만 연결된 지상 시험에서는 정상이라 경보 톤으로 적지 않는다.</summary>
    public const string ZeroVoltsHint =
        "0 V — USB 전원만 연결된 상태면 정상입니다. 이때 FC는 시동을 거부합니다.";

    /// <summary>
    /// 비행 제어기의 상태 응답이나 채널 응답에서 배터리 표시줄의 문구를 만든다. 모니터가 없으면 "모니터 없음"을,
    /// 값을 읽지 못했으면 "—"를 보여 준다.
    /// </summary>
    public static BatteryReport Evaluate(BatteryInputs input)
    {
        ArgumentNullException.ThrowIfNull(input);

        double volts;
        double? amps;
        double? remaining;
        string source;
        var status = input.SystemStatus;
        bool? local = null;

        if (status is not null)
        {
            // Only an explicit false ends here. Any other answer goes on to the disconnect and
            // voltage checks.
            if (status.IsPresent(FcSensor.Battery) == false)
            {
                return NoMonitor();
            }

            // 센서는 잡혀 있지만 배터리만 연결되지 않은 경우이다.
            if (status.IsBatteryDisconnected)
            {
                return NotConnected();
            }

            if (!status.HasVoltage)
            {
                return NoData();
            }

            // 센서 비트를 알 수 없는 응답에서 전압이 0이면 값 없음으로 본다.
            if (!status.SensorBitsKnown && status.VoltageMillivolts == 0)
            {
                return NoData();
            }

            volts = status.Volts;
            amps = status.Amps;
            remaining = status.Remaining;
            // Shown as the current text when the status reply has no amps. The channel path shows
            // "—" instead.
            source = "측정 안 함";
            // This is the FC's own health verdict. It is consulted only after the configured
            // voltage thresholds.
            local = status.IsHealthy(FcSensor.Battery);
        }
        else if (input.ChannelVolts is { } chVolts)
        {
            volts = chVolts;
            amps = input.ChannelAmps;
            remaining = input.ChannelRemaining;
            source = "—";
        }
        else
        {
            return NoData();
        }

        var voltsText = volts.ToString("0.00", Inv) + " V";
        string perCellText;
        // Per-cell voltage needs a positive voltage, a cell count, and a result from BatteryMath.
        // If any is missing, the text is "—".
        if (volts > 0 && input.Cells is { } cells && BatteryMath.CalculateCellVoltage(volts, cells) is { } perCell)
        {
            perCellText = perCell.ToString("0.00", Inv) + $" V/셀 ({cells.ToString("0", Inv)}셀)";
        }
        else
        {
            perCellText = "—";
        }

        var amperesText = amps is { } a ? a.ToString("0.0", Inv) + " A" : source;
        var remainingText = remaining is { } r ? r.ToString("0", Inv) + " %" : "—";

        var hint = string.Empty;
        BatteryCondition condition;
        string statusText;
        // This is checked first, so 0 V or a negative reading is never reported as Critical or
        // Low, even with thresholds set.
        if (volts <= 0)
        {
            condition = BatteryCondition.ZeroVolts;
            statusText = "0 V";
            hint = ZeroVoltsHint;
        }
        else if (input.CriticalVolts is { } crt && crt > 0 && volts < crt)
        {
            condition = BatteryCondition.Critical;
            statusText = "위험 — BATT_CRT_VOLT " + crt.ToString("0.0#", Inv) + " V 미만";
        }
        else if (input.LowVolts is { } low && low > 0 && volts < low)
        {
            condition = BatteryCondition.Low;
            statusText = "낮음 — BATT_LOW_VOLT " + low.ToString("0.0#", Inv) + " V 미만";
        }
        else if (local == false)
        {
            condition = BatteryCondition.Low;
            statusText = "낮음 — FC가 저전압으로 판정";
        }
        else if (local == true || input.LowVolts is > 0)
        {
            condition = BatteryCondition.Normal;
            statusText = "정상";
        }
        else
        {
            condition = BatteryCondition.Unjudged;
            statusText = "판정 기준 없음";
        }

        return new BatteryReport(condition, volts, voltsText, perCellText, amperesText, remainingText, statusText, hint);
    }

    private static BatteryReport NoData() => new(
        BatteryCondition.NoData, null, "—", "—", "—", "—", "—", string.Empty);

    private static BatteryReport NotConnected() => new(
        BatteryCondition.NotConnected, null, "—", "—", "—", "—", "배터리 없음", string.Empty);

    private static BatteryReport NoMonitor() => new(
        BatteryCondition.NoMonitor, null, "—", "—", "—", "—", "모니터 없음", string.Empty);
}
