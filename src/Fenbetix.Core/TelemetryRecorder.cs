using System.Globalization;
using System.Text;
using Fenbetix.Abstractions.Telemetry;

namespace Fenbetix.Core;

/// <summary>
/// 텔레메트리 기록기 — 켜 둔 동안 받은 계측값을 메모리에 모으고 CSV로 내보낸다.
/// 최대 개수에 닿으면 스스로 멈춘다(<see cref="IsTruncated"/>).
/// </summary>
public sealed class TelemetryRecorder
{
    private readonly List<TelemetrySample> _samples = new();
    private readonly object _gate = new();
    private DateTimeOffset? _stoppedAt;

    public TelemetryRecorder(int maxSamples)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSamples, 1);
        MaxSamples = maxSamples;
    }

    /// <summary>한 번 기록에 모을 수 있는 최대 계측값 수.</summary>
    public int MaxSamples { get; }

    public int Count
    {
        get { lock (_gate) return _samples.Count; }
    }

    public bool IsRecording { get; private set; }

    /// <summary>최대 개수에 닿아 스스로 멈췄는지.</summary>
    public bool IsTruncated { get; private set; }

    /// <summary>마지막 기록을 시작한 시각. 한 번도 시작하지 않았으면 null.</summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>기록한 시간 — 기록 중이면 지금까지, 멈췄으면 멈춘 때까지.</summary>
    public TimeSpan Elapsed(DateTimeOffset now)
    {
        if (StartedAt is not { } started) return TimeSpan.Zero;
        // After Stop the end stays at the stop time. It moves with the clock only while recording.
        var end = IsRecording ? now : _stoppedAt ?? now;
        // A clock earlier than the start gives zero instead of a negative span.
        return end > started ? end - started : TimeSpan.Zero;
    }

    /// <summary>앞의 기록을 버리고 새로 시작한다.</summary>
    public void Start(DateTimeOffset now)
    {
        // Only the sample list is guarded by the lock. The flags are set outside it.
        lock (_gate) _samples.Clear();
        StartedAt = now;
        _stoppedAt = null;
        IsTruncated = false;
        IsRecording = true;
    }

    public void Stop(DateTimeOffset now)
    {
        // A repeated Stop keeps the first stop time.
        if (!IsRecording) return;
        IsRecording = false;
        _stoppedAt = now;
    }

    /// <summary>기록 중이면 시작 뒤에 받은 계측값을 모은다. 모았으면 true.</summary>
    public bool Add(TelemetrySample sample)
    {
        // This drops samples stamped before Start, such as ones queued from an earlier session.
        if (!IsRecording || sample.ReceivedAt < StartedAt) return false;
        lock (_gate)
        {
            _samples.Add(sample);
            // The sample that reaches the limit is kept, so a full recording holds exactly
            // MaxSamples. With a limit of 3, the third sample returns true and ends recording.
            if (_samples.Count < MaxSamples) return true;
        }

        IsTruncated = true;
        Stop(sample.ReceivedAt);
        return true;
    }

    /// <summary>
    /// 모은 값을 CSV로 — <c>elapsed_s,time,channel,value,unit</c>. 시각은 ISO 8601, 숫자는 고정 문화권이다.
    /// </summary>
    public string ToCsv()
    {
        TelemetrySample[] samples;
        lock (_gate) samples = _samples.ToArray();

        // With no samples, only the header is written, so the default start is never used.
        var started = StartedAt ?? (samples.Length > 0 ? samples[0].ReceivedAt : default);
        var text = new StringBuilder("elapsed_s,time,channel,value,unit\n");
        foreach (var s in samples)
        {
            text.Append((s.ReceivedAt - started).TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                .Append(s.ReceivedAt.ToString("O", CultureInfo.InvariantCulture)).Append(',')
                .Append(s.Channel).Append(',')
                .Append(s.Value.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(s.Unit).Append('\n');
        }

        return text.ToString();
    }

    /// <summary>저장 대화상자의 기본 파일 이름.</summary>
    public static string SuggestFileName(DateTimeOffset now) =>
        "fenbetix-telemetry-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv";
}
