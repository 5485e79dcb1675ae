namespace Fenbetix.Core.Link;

/// <summary>
/// 디바이스별 마지막 연결 이력 — 키는 "sn:&lt;SerialNumber&gt;" 또는
/// "port:&lt;포트&gt;". 목록은 가장 최근에 쓴 디바이스 순이고 상한 16개로 묶는다.
/// </summary>
public static class SerialDeviceHistory
{
    public const int Capacity = 16;

    /// <summary>
    /// 이력 키. <see cref="SerialDeviceFollow"/> 의 SN 우선 정책을 따른다 — 식별자가 있으면
    /// 포트 이름은 키에 넣지 않는다(포트 이름은 바뀌므로). SN 이 없으면
    /// 따라갈 수 없으므로 포트 이름으로 키를 만든다. 대소문자 정규화는 하지 않음.
    /// </summary>
    public static string KeyOf(string port, string? deviceSerial)
        => string.IsNullOrWhiteSpace(deviceSerial) ? "port:" + port.Trim() : "sn:" + deviceSerial.Trim();

    /// <summary>이 키를 디바이스 이력 맨 앞에 올리고 나머지는 순서를 유지해 상한(16개)으로 묶음</summary>
    public static IReadOnlyList<string> Remember(IReadOnlyList<string> history, string key)
    {
        // Duplicates are removed case-insensitively, so an older entry differing only in case is
        // replaced by the new spelling. Take runs after that removal, so the result holds at most
        // 16 entries.
        var next = new List<string> { key };
        next.AddRange(
            (history ?? Array.Empty<string>())
                .Where(k => !string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                .Take(Capacity - 1));

        return [.. next];
    }

    /// <summary>
    /// 지금 보이는 포트 목록(포트이름, SN) 을 가장 최근에 쓴 디바이스 순으로 정렬 — 연결
    /// 단추의 후보 목록 순서로 쓰인다. 이력이 없는(키가 없는) 포트는 빠진다.
    /// </summary>
    public static IReadOnlyList<string> RankPorts(
        IReadOnlyList<string> history, IEnumerable<(string Port, string? Serial)> ports)
    {
        if (history is null || history.Count == 0)
        {
            return Array.Empty<string>();
        }

        // 같은 키의 포트가 둘 이상이면 먼저 열거된 쪽을 쓴다
        var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (p, sn) in ports)
        {
            // TryAdd keeps the first port enumerated for each key.
            byKey.TryAdd(KeyOf(p, sn), p);
        }

        var ranked = new List<string>();
        // History keys with no visible port resolve to null, which OfType drops. Distinct keeps a
        // port reachable under two keys from appearing twice.
        ranked.AddRange(history.Select(k => byKey.GetValueOrDefault(k)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase));
        return [.. ranked];
    }
}
