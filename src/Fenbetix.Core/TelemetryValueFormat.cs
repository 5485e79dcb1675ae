using System.Globalization;

namespace Fenbetix.Core;

/// <summary>텔레메트리 값을 채널에 맞는 자릿수로 적는다 — 목록, 복사, 지도 좌표가 같은 글을 쓴다.</summary>
public static class TelemetryValueFormat
{
    /// <summary>값만(단위 없이). 위·경도는 소수 7자리, 정수로 오는 채널은 정수, 나머지는 소수 2자리.</summary>
    public static string FormatValue(string channel, double value)
    {
        if (!double.IsFinite(value)) return "—";
        string format = channel switch
        {
            "gps.lat" or "gps.lon" => "0.0000000",
            "gps.fix" or "gps.sats" => "0",
            _ when channel.StartsWith("rc.", StringComparison.Ordinal)
                || channel.StartsWith("servo.", StringComparison.Ordinal) => "0",
            _ => "0.00",
        };
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>값과 단위("12.34 m/s"). 단위가 없으면 값만.</summary>
    public static string Format(string channel, double value, string? unit) =>
        string.IsNullOrEmpty(unit) ? FormatValue(channel, value) : FormatValue(channel, value) + " " + unit;
}
