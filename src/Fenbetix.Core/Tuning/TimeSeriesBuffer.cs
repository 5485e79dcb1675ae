namespace Fenbetix.Core.Tuning;

/// <summary>
/// 그래프 한 선의 (시각, 값) 점들. 용량을 넘으면 가장 오래된 점부터 버린다. 시각은 초 단위다.
/// </summary>
public sealed class TimeSeriesBuffer
{
    private readonly (double Time, double Value)[] _points;
    private readonly object _gate = new();
    private int _start;
    private int _count;

    public TimeSeriesBuffer(int capacity, string channel)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _points = new (double, double)[capacity];
        Channel = channel;
    }

    public string Channel { get; }

    public int Capacity => _points.Length;

    public int Count
    {
        get { lock (_gate) return _count; }
    }

    /// <summary>점 하나를 더한다. 꽉 차 있으면 가장 오래된 점을 밀어낸다.</summary>
    public void Add(double time, double value)
    {
        lock (_gate)
        {
            if (_count == _points.Length)
            {
                _points[_start] = (time, value);
                _start = (_start + 1) % _points.Length;
            }
            else
            {
                _points[(_start + _count) % _points.Length] = (time, value);
                _count++;
            }
        }
    }

    /// <summary>받은 시각(유닉스 시각, 초)으로 점을 더한다.</summary>
    public void Add(DateTimeOffset time, double value) => Add(time.ToUnixTimeMilliseconds() / 1000.0, value);

    /// <summary><paramref name="time"/>보다 이른 점을 버린다.</summary>
    public void PruneOlderThan(double time)
    {
        lock (_gate)
        {
            while (_count > 0 && _points[_start].Time < time)
            {
                _start = (_start + 1) % _points.Length;
                _count--;
            }
        }
    }

    /// <summary>마지막 점에서 <paramref name="windowSeconds"/>초보다 앞선 점을 버린다.</summary>
    public void PruneOutsideWindow(double windowSeconds)
    {
        double latest;
        lock (_gate)
        {
            if (_count == 0) return;
            latest = _points[(_start + _count - 1) % _points.Length].Time;
        }

        PruneOlderThan(latest - windowSeconds);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _start = 0;
            _count = 0;
        }
    }

    /// <summary>그리기용 복사본 — 오래된 점부터.</summary>
    public (double Time, double Value)[] ToArray()
    {
        lock (_gate)
        {
            var copy = new (double, double)[_count];
            for (var i = 0; i < _count; i++) copy[i] = _points[(_start + i) % _points.Length];
            return copy;
        }
    }
}
