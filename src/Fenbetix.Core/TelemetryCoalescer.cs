using Fenbetix.Abstractions.Telemetry;

namespace Fenbetix.Core;

/// <summary>
/// 채널별 최신값 합치기.
/// 같은 채널이 밀리면 앞의 값을 지우고 마지막만 보낸다 — 묶음 갱신으로 UI가 밀리지 않는다.
/// </summary>
public sealed class TelemetryCoalescer
{
    // System.Threading.Lock: 게시(수신 스레드)↔배출(UI 스레드) 사이의 짧은 동기 구간.
    private readonly Lock _gate = new();
    private readonly Dictionary<string, int> _slotByChannel = new(StringComparer.Ordinal);
    private readonly List<TelemetrySample?> _slots = new();
    private int _pending;

    /// <summary>채널의 최신값을 갱신한다(이전 값은 덮어쓴다).</summary>
    public void Add(TelemetrySample sample)
    {
        lock (_gate)
        {
            if (!_slotByChannel.TryGetValue(sample.Channel, out var slot))
            {
                // Slots are never removed, so a channel keeps its index and Drain keeps
                // first-arrival order.
                slot = _slots.Count;
                _slotByChannel[sample.Channel] = slot;
                _slots.Add(null);
            }

            // A channel is counted only once per drain, however many samples replace it.
            if (_slots[slot] is null) _pending++;
            _slots[slot] = sample;
        }
    }

    /// <summary>
    /// 모든 채널의 최신값을 채널이 처음 도착한 순서로 내보내고 비운다. 비었으면 할당 없는 빈 배열이다.
    /// </summary>
    public IReadOnlyList<TelemetrySample> Drain()
    {
        lock (_gate)
        {
            if (_pending == 0) return Array.Empty<TelemetrySample>();

            var result = new List<TelemetrySample>(_pending);
            for (var i = 0; i < _slots.Count; i++)
            {
                if (_slots[i] is not { } sample) continue;
                result.Add(sample);
                // The slot is set to null rather than removed so the index map stays valid.
                _slots[i] = null;
            }

            _pending = 0;
            return result;
        }
    }
}
