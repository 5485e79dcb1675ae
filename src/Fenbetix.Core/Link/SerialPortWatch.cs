using System.Globalization;

namespace Fenbetix.Core.Link;

/// <summary>
/// 포트 목록의 변화를 비교해 추가·제거된 포트와 선택할 포트를 구하는 순수 계산.
/// 포트 열거(IO)와 분리되어 있어 IO 없이 계산할 수 있다.
/// </summary>
public static class SerialPortWatch
{
    /// <remarks>
    /// 포트 이름의 끝 숫자를 수치로 비교한다(/dev/ttyUSB2 가 /dev/ttyUSB10 앞에 온다).
    /// </remarks>
    public static IComparer<string> NameComparer { get; } =
        Comparer<string>.Create(ComparePortNames);

    /// <summary>
    /// 이전 목록과 현재 목록의 차이를 구하고 선택할 포트를 정한다.
    /// 권장 포트가 현재 목록에 있고 권장을 우선하거나 권장 포트가 새로 나타났으면:
    /// <list type="number">
    /// <item>현재 목록에 있는 이전 연결 권장 포트</item>
    /// <item>권장 포트인 selected</item>
    /// <item>권장 포트인 preferred</item>
    /// <item>새로 나타난 첫 권장 포트</item>
    /// <item>이름 순 첫 권장 포트</item>
    /// </list>
    /// 그 밖에는:
    /// <list type="number">
    /// <item>권장 포트인 selected</item>
    /// <item>새로 나타난 포트가 하나면 그 포트</item>
    /// <item>selected 가 여전히 current 에 있으면 그 포트</item>
    /// <item>preferred 가 current 에 있으면 그 포트</item>
    /// <item>이름 순 첫 권장 포트</item>
    /// <item>current 의 이름 최솟값</item>
    /// </list>
    /// </summary>
    /// <param name="previous">변화 전 포트 목록</param>
    /// <param name="current">변화 후 포트 목록</param>
    /// <param name="selected">현재 선택 포트/<c>null</c></param>
    /// <param name="preferred">우선 선택할 포트/<c>null</c></param>
    /// <param name="recommended">권장 디바이스 포트 이름 목록</param>
    /// <param name="preferRecommended">권장 포트가 새로 나타나지 않아도 권장 포트를 우선한다</param>
    /// <param name="previouslyConnected">이전에 연결했던 포트 목록. 권장 포트인 것만 고려한다.</param>
    /// <returns>Added 와 Removed 는 이름 순, Selected 는 새로 선택할 포트</returns>
    public static SerialPortChange Compute(
        IReadOnlyCollection<string> previous,
        IReadOnlyCollection<string> current,
        string? selected,
        string? preferred = null,
        IReadOnlyCollection<string>? recommended = null,
        bool preferRecommended = false,
        IReadOnlyList<string>? previouslyConnected = null)
    {
        // Lookups ignore case, but returned names always use the spelling from current.
        var previousSet = new HashSet<string>(previous, StringComparer.OrdinalIgnoreCase);
        var currentSet = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);

        var added = current.Where(p => !previousSet.Contains(p)).Order(NameComparer).ToArray();
        var removed = previous.Where(p => !currentSet.Contains(p)).Order(NameComparer).ToArray();

        var recommendedSet = new HashSet<string>(recommended ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // This holds the recommended ports among the newly added ones, in natural order. The next
        // line holds the first recommended port among everything currently listed.
        var currentRecommended = added.Where(recommendedSet.Contains).ToArray();
        var newRecommended = current.Where(recommendedSet.Contains).Order(NameComparer).FirstOrDefault();

        string? suggested;
        // This branch needs at least one recommended port to be present. It then runs only if
        // preferRecommended is set or a recommended port was just added.
        if (newRecommended is not null && (preferRecommended || currentRecommended.Length > 0))
        {
            // 권장 디바이스를 고른다 — 맞는 포트가 시야에 있으면 그것으로
            suggested = (previouslyConnected ?? Array.Empty<string>())
                            .Select(ResolveRecommended)
                            .FirstOrDefault(p => p is not null)
                        ?? ResolveRecommended(selected)
                        ?? ResolveRecommended(preferred)
                        ?? currentRecommended.FirstOrDefault()
                        ?? newRecommended;
        }
        else
        {
            // 쓰던 권장 포트가 그대로 있으면 그대로 씀
            var kept = ResolveRecommended(selected);
            // A still-present recommended selection outranks a single newly added port.
            if (kept is not null)
            {
                suggested = kept;
            }
            else if (added.Length == 1)
            {
                // 지금 막 나타난 포트가 하나면 그것을 고른다
                suggested = added[0];
            }
            else if (!string.IsNullOrEmpty(selected) && currentSet.Contains(selected))
            {
                suggested = current.First(p => StringComparer.OrdinalIgnoreCase.Equals(p, selected));
            }
            else if (!string.IsNullOrEmpty(preferred) && currentSet.Contains(preferred))
            {
                suggested = current.First(p => StringComparer.OrdinalIgnoreCase.Equals(p, preferred));
            }
            else if (newRecommended is not null)
            {
                suggested = newRecommended;
            }
            else
            {
                // An empty current list yields a null selection.
                suggested = current.Order(NameComparer).FirstOrDefault();
            }
        }

        return new SerialPortChange(added, removed, suggested);

        string? ResolveRecommended(string? name)
        {
            // Null unless the name is both recommended and currently listed, so a stale or
            // non-recommended entry falls through to the next candidate.
            return string.IsNullOrEmpty(name) || !recommendedSet.Contains(name) || !currentSet.Contains(name)
                ? null
                : current.First(p => StringComparer.OrdinalIgnoreCase.Equals(p, name));
        }
    }

    internal static (string BaseName, long? Number) ParsePortName(string name)
    {
        // 끝에 이어진 숫자를 수치로 떼어 낸다(ttyUSB10 → ttyUSB, 10).
        // 19 자리 이상은 long 에 담기지 않을 수 있으므로 이름 비교로 돌린다.
        var digitStart = name.Length;
        // Only trailing ASCII digits are taken. "COM" has none and gets a null number.
        while (digitStart > 0 && char.IsAsciiDigit(name[digitStart - 1]))
        {
            digitStart--;
        }

        // Eighteen digits always fit in a long, since long.MaxValue has nineteen. Longer runs
        // compare by full name instead.
        if (digitStart == name.Length || name.Length - digitStart > 18)
        {
            return (name, null);
        }

        return (name[..digitStart], long.Parse(name.AsSpan(digitStart), CultureInfo.InvariantCulture));
    }

    // 포트 이름을 자연 순서로 비교한다: 숫자 앞부분을 대소문자 무시로 비교하고,
    // 같으면 끝 숫자를 수치로 비교한다. 숫자가 있는 쪽이 뒤에 온다.
    private static int ComparePortNames(string? a, string? b)
    {
        if (a is null || b is null)
        {
            // CompareOrdinal places null before any string.
            return string.CompareOrdinal(a, b);
        }

        var (baseA, numA) = ParsePortName(a);
        var (baseB, numB) = ParsePortName(b);
        var baseCmp = string.Compare(baseA, baseB, StringComparison.OrdinalIgnoreCase);
        if (baseCmp != 0)
        {
            return baseCmp;
        }

        // Within one base, a name with no number sorts first: "COM" before "COM1", and "COM2"
        // before "COM10".
        var numCmp = (numA, numB) switch
        {
            ({ } x, { } y) => x.CompareTo(y),
            ({ }, null) => 1,
            (null, { }) => -1,
            _ => 0,
        };
        // Equal numbers can come from different text, e.g. "COM03" and "COM3" both parse to 3. The
        // full-name comparison keeps the order deterministic and puts "COM03" first.
        return numCmp != 0 ? numCmp : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// 포트 목록 비교 결과: 추가·제거된 포트와 선택할 포트.
/// </summary>
public sealed record SerialPortChange(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed,
    string? Selected)
{
    public bool HasChanges => Added.Count > 0 || Removed.Count > 0;
}
