using Fenbetix.Abstractions.Link;

namespace Fenbetix.Core.Link;

/// <summary>
/// 재연결 대상 잡기 — 시리얼 포트는 케이블 분리 등에 따라 포트 이름이
/// 달라질 수 있다(USB CDC-ACM 등). 이때 <b>같은 디바이스(Serial Number)를 다른 포트에서
/// 찾으면 따라 간다</b>. 장치가 Serial Number 를 보고하지 않으면 따라갈 수 없다 — 이때는
/// 포트 이름으로만 재연결한다. 이 클래스는 포트 이름과 SN 을 다루는 두 단계만 순수하게 처리한다.
/// </summary>
public static class SerialDeviceFollow
{
    /// <summary>
    /// 지정 포트가 사라졌거나(열거 대상에 없음) 같은 포트에 다른 SN 의 디바이스가 있는가.
    /// 연결 시점에 포트가 실제로 존재했음이 확인된 경우(<paramref name="seenAtConnect"/>)만
    /// 해당한다. SN 이 비어 있으면 비교 근거가 없으므로 SN 으로는 판정하지 않는다.
    /// </summary>
    public static bool IsGone(
        string? port,
        string? deviceSerial,
        bool seenAtConnect,
        IEnumerable<LinkEndpoint> present)
    {
        // A port never confirmed at connect time proves nothing by being absent, so it is never
        // reported gone.
        if (!seenAtConnect || string.IsNullOrEmpty(port))
        {
            return false;
        }

        // Only serial endpoints match, with port names compared case-insensitively. If a name is
        // listed twice, the first entry wins.
        var onPort = present.FirstOrDefault(e =>
            e.Kind == LinkKind.Serial && string.Equals(e.Target, port, StringComparison.OrdinalIgnoreCase));

        // 포트가 열거에서 사라짐 = 무조건 잃어버린 상황
        return onPort is null
               // 같은 포트에서 SN 이 바뀜 = 포트를 잃은 것이 아니라 다른 디바이스로 바뀌었다
            || (!string.IsNullOrWhiteSpace(deviceSerial)
                && !string.IsNullOrWhiteSpace(onPort.DeviceSerial)
                && !string.Equals(onPort.DeviceSerial.Trim(), deviceSerial.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 재연결로 찾을 포트 선택. 현재 포트가 열거에 있고 SN 이 같거나 비교할 SN 이 없으면
    /// 현재 포트를 그대로 쓴다. 그렇지 않으면 같은 SN 을 가진 열거 포트로 돌린다 — 후보가
    /// 여럿이고 역할이 명시돼 있으면 그 역할과 일치하는 것만 남긴다. 후보가 하나로 좁혀지지
    /// 않으면 안전을 위해 포기하고 사용자 선택을 기다린다.
    /// </summary>
    public static string? Choose(
        string? port,
        string? deviceSerial,
        SerialPortRole role,
        IEnumerable<(string Port, string? Serial, SerialPortRole Role)> present)
    {
        var list = present.ToArray();
        bool haveSerial = !string.IsNullOrWhiteSpace(deviceSerial);

        foreach (var p in list)
        {
            // The current port is kept when it is listed and either side lacks an SN or the SNs
            // match. A port reporting no SN is not treated as a different device.
            if (string.Equals(p.Port, port, StringComparison.OrdinalIgnoreCase)
                && (!haveSerial || string.IsNullOrWhiteSpace(p.Serial) || SameSerial(p.Serial, deviceSerial)))
            {
                return p.Port;
            }
        }

        // Without our own SN there is nothing to follow to another port.
        if (!haveSerial)
        {
            return null;
        }

        var matches = list.Where(p => SameSerial(p.Serial, deviceSerial)).ToArray();

        // 같은 SN 의 포트가 여럿이면 역할로 거른다. 하나면 그대로 정한다.
        if (matches.Length > 1 && role != SerialPortRole.Unknown)
        {
            // Filtering can leave zero candidates, which also gives null. With an Unknown role,
            // two ports sharing one SN stay ambiguous.
            matches = matches.Where(p => p.Role == role).ToArray();
        }

        // Exactly one candidate is required. None or several returns null.
        return matches.Length == 1 ? matches[0].Port : null;
    }

    private static bool SameSerial(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a)
           && !string.IsNullOrWhiteSpace(b)
           && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
