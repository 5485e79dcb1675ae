using System.Text;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// SITL 콘솔 표시용 버퍼 — 최근 줄만 남겨 끝없이 자라지 않게 한다.
/// 조각이 여러 번에 나눠 들어와도 한 줄이 둘로 잘려 나오지 않도록 끝자리를
/// 따로 붙잡아 둔다.
/// </summary>
public sealed class CappedTextLog
{
    private readonly LinkedList<string> _lines = new();
    private string _partial = string.Empty;

    public CappedTextLog(int maxLines)
    {
        if (maxLines <= 0) throw new ArgumentOutOfRangeException(nameof(maxLines));
        MaxLines = maxLines;
    }

    public int MaxLines { get; }

    /// <summary>보이는 줄 수 — 아직 미완성인 끝자리까지 친다.</summary>
    public int Count => _lines.Count + (_partial.Length > 0 ? 1 : 0);

    public void AppendLine(string line)
    {
        if (_partial.Length > 0)
        {
            // 조각으로 들어온 줄 위에 한 줄이 또 오면, 조각을 먼저 올린다
            // (없으면 두 줄이 한 줄로 합쳐진다).
            Push(_partial);
            _partial = string.Empty;
        }

        Push(line.Replace("\r", string.Empty, StringComparison.Ordinal));
    }

    public void AppendChunk(string chunk)
    {
        // The held tail is put back in front of the new chunk so that a line split across chunks
        // joins up again. The last split element is always the unfinished tail, and it is empty
        // when the chunk ended in '\n'.
        var parts = (_partial + chunk.Replace("\r", string.Empty, StringComparison.Ordinal))
            .Split('\n');

        for (var i = 0; i < parts.Length - 1; i++)
        {
            Push(parts[i]);
        }

        _partial = parts[^1];
        Trim();
    }

    public void Clear()
    {
        _lines.Clear();
        _partial = string.Empty;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        foreach (var line in _lines)
        {
            // Each line gets a '\n' here. The final one is removed below only when no tail
            // follows, so "a\nb" round-trips without a trailing newline.
            builder.Append(line).Append('\n');
        }

        if (_partial.Length > 0)
        {
            builder.Append(_partial);
        }
        else if (builder.Length > 0)
        {
            // 끝의 \n은 떼어 낸다.
            builder.Length--;
        }

        return builder.ToString();
    }

    private void Push(string line)
    {
        _lines.AddLast(line);
        Trim();
    }

    private void Trim()
    {
        // Count includes the pending tail, so with MaxLines 1 and a tail pending, every complete
        // line is dropped. The _lines guard stops the loop once only the tail is left.
        while (Count > MaxLines && _lines.Count > 0)
        {
            _lines.RemoveFirst();
        }
    }
}
