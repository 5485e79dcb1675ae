namespace Fenbetix.Core;

/// <summary>
/// IMU 그래프 칸 배정 — 순수 로직(전용 Core 테스트로 잠근다).
/// 왜 따로 뽑나: 예전에는 i번째 칸에 i번째 시계열을 그렸기 때문에, 어떤 이유로든
/// 시리즈 구성이 흔들리면 남는 칸의 눈금이 다른 축 기록을 그렸다. 이제 칸은 단위별로 닫힌 값이다.
/// </summary>
public static class ChartLaneLayout
{
    /// <summary>
    /// 시계열마다 칸 번호를 준다. 같은 단위는 같은 칸을 공유한다(중복 없음 —
    /// 같은 단위 두 칸은 자리만 차지하고 보이지 않는다).
    /// 단위는 펌웨어가 준 문자열 그대로 비교해 묶는다(rad = rad). 단위 문법을
    /// 해석하지 않으므로 같은 단위라도 문자열이 갈리면(예: 뒤 공백) 칸을 몇 개 더
    /// 쓸 뿐 그리는 값이 틀리지 않는다. null 단위는 빈 단위로 취급한다.
    /// </summary>
    /// <param name="units">펌웨어 시계열의 단위(펌웨어가 준 순서). 빈 단위는 "해당 단위 미정" — 빈 문자열끼리도 한 칸으로 묶인다.</param>
    /// <param name="laneUnits">칸별 단위, 칸 번호 순서. 호출자가 비우지 않아도 되며 새 목록으로 덮인다.</param>
    /// <param name="laneOf">시계열별 칸 번호가 들어갈 자리. 길이는 <paramref name="units"/> 이상.</param>
    /// <returns>칸 수 == <paramref name="laneUnits"/>.Count == 1 + (최대 칸 번호) ≤ <paramref name="units"/>.Count. 빈 <paramref name="units"/>이면 0(<paramref name="laneUnits"/>도 비운다).</returns>
    public static int AssignByUnit(
        IReadOnlyList<string> units,
        List<string> laneUnits,
        Span<int> laneOf)
    {
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(laneUnits);
        if (laneOf.Length < units.Count)
        {
            throw new ArgumentException(
                "칸 번호 자리가 시계열 수보다 짧습니다.", nameof(laneOf));
        }

        laneUnits.Clear();
        for (var index = 0; index < units.Count; index++)
        {
            // 펌웨어가 준 단위를 숫자 해석 없이 원문으로 묶는다.
            // 빈 단위도 ""으로 묶는다 — null을 칸 비움으로 새기지 않음.
            var unit = units[index] ?? string.Empty;

            var lane = -1;
            for (var j = 0; j < laneUnits.Count; j++)
            {
                if (string.Equals(laneUnits[j], unit, StringComparison.Ordinal))
                {
                    lane = j;
                    break;
                }
            }
            if (lane < 0)
            {
                lane = laneUnits.Count;
                laneUnits.Add(unit);
            }
            laneOf[index] = lane;
        }
        return laneUnits.Count;
    }

    /// <summary>
    /// 칸의 세로 자리 — 칸들을 <paramref name="gap"/> 간격으로 같은 높이로 나눈다.
    /// 칸이 하나 이하면 전체 높이를 그대로 받는다.
    /// </summary>
    public static (double Top, double Height) LaneBand(
        int lane, int laneCount, double top, double height, double gap)
    {
        if (laneCount <= 1)
        {
            return (top, height);
        }

        ArgumentOutOfRangeException.ThrowIfNegative(lane);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(lane, laneCount);
        var cell = Math.Max(0d, (height - gap * (laneCount - 1)) / laneCount);
        return (top + lane * (cell + gap), cell);
    }
}
