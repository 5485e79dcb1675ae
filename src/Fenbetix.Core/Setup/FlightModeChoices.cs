using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Radio;

namespace Fenbetix.Core.Setup;

/// <summary>
/// 비행 모드 슬롯을 고를 때 쓰는 모드 하나.
/// </summary>
public sealed record FlightModeOption(int ModeNumber, string Name, string Description)
{
    /// <summary>콤보에 보여 주는 표시("0: Stabilize").</summary>
    public string DisplayText => $"{ModeNumber}: {Description}";
}

/// <summary>
/// FC 규약 판에 따른 비행 모드 이름과 선택 가능 목록.
/// </summary>
/// <remarks>
/// 판은 <see cref="FcFirmwareVersion.BehaviorRevision"/>이 주는 동작 판으로 가른다. 판을 모르면 옛 판과 새 판의 뜻을
/// 함께 적은 목록을 쓴다.
/// </remarks>
public static class FlightModeChoices
{
    /// <summary>FC 규약 판에 맞는 선택 가능 목록. 동작 판을 모르면 판 모름 목록을 준다.</summary>
    public static IReadOnlyList<FlightModeOption> Options(int? revision) =>
        FcFirmwareVersion.BehaviorRevision(revision) switch
        {
            2 => Revision2,
            3 => Revision3,
            _ => UnknownRevision,
        };

    /// <summary>판 2의 목록.</summary>
    public static IReadOnlyList<FlightModeOption> KnownModes => Revision2;

    /// <summary>
    /// 모드 번호의 이름. 목록에 없는 번호에는 어떻게 동작하는지 적은 설명을 준다.
    /// </summary>
    public static string GetModeName(int modeNumber, int? revision = 2) =>
        Find(modeNumber, revision)?.Name ?? Fallback(modeNumber, revision);

    /// <summary>콤보의 툴팁과 도움말에 쓰는 설명.</summary>
    public static string GetModeDescription(int modeNumber, int? revision = 2) =>
        Find(modeNumber, revision)?.Description ?? Fallback(modeNumber, revision);

    /// <summary>
    /// 그 판의 목록에 있는 모드 번호인가.
    /// </summary>
    public static bool IsKnownMode(int modeNumber, int? revision = 2) =>
        Find(modeNumber, revision) is not null;

    /// <summary>
    /// 모드 번호를 선택지로 푼다. 목록에 없으면 번호를 이름으로 쓰고 동작을 설명으로 적은 선택지를 만든다.
    /// </summary>
    public static FlightModeOption ResolveOption(int modeNumber, int? revision = 2) =>
        Find(modeNumber, revision) ?? new FlightModeOption(modeNumber, $"모드 {modeNumber}", Fallback(modeNumber, revision));

    /// <summary>
    /// This is a linear scan. The lists hold only three or four entries.
    /// </summary>
    private static FlightModeOption? Find(int modeNumber, int? revision)
    {
        // The revision goes through BehaviorRevision, and any unmapped result uses the
        // unknown-revision list.
        var options = Options(revision);
        for (var i = 0; i < options.Count; i++)
        {
            if (options[i].ModeNumber == modeNumber)
            {
                return options[i];
            }
        }

        return null;
    }

    /// <summary>목록에 없는 번호의 설명. 6은 판마다 동작이 달라 판을 모르면 두 뜻을 함께 알려 준다.</summary>
    private static string Fallback(int modeNumber, int? revision)
    {
        // For revision 3, Find already returns RTL for mode 6. This branch therefore only
        // distinguishes revision 2 from an unknown revision.
        if (modeNumber == 6)
        {
            return FcFirmwareVersion.BehaviorRevision(revision) == 2
                ? "모드 6 (Stabilize로 동작)"
                : "모드 6 (펌웨어 판 모름: 0.3.0 이상은 RTL, 이전은 Stabilize)";
        }

        return $"모드 {modeNumber} (Stabilize로 동작)";
    }

    /// <summary>
    /// This entry is shared by all three lists, so changing it changes every revision.
    /// </summary>
    private static readonly FlightModeOption Stabilize = new(0, "Stabilize", "Stabilize");

    private static readonly FlightModeOption AltHold = new(2, "AltHold", "AltHold (고도 추정이 없으면 Stabilize로 강등)");

    /// <summary>판 2의 표. Loiter는 고도 유지만 한다.</summary>
    private static readonly IReadOnlyList<FlightModeOption> Revision2 =
    [
        Stabilize,
        AltHold,
        new FlightModeOption(5, "Loiter", "Loiter — 실험: 고도 유지만, GPS fix 없으면 AltHold"),
    ];

    /// <summary>판 3의 표. Loiter는 위치를 유지하고, 6은 RTL이다.</summary>
    private static readonly IReadOnlyList<FlightModeOption> Revision3 =
    [
        Stabilize,
        AltHold,
        new FlightModeOption(5, "Loiter", "Loiter — 위치 유지. GPS·위치 추정·헤딩(나침반 또는 GPS 방향)이 없으면 AltHold, 시동 거부"),
        new FlightModeOption(6, "RTL", "RTL — 홈(시동 위치)으로 돌아와 착륙. 위치·헤딩·홈이 없으면 AltHold. 이 슬롯에서는 시동 거부"),
    ];

    /// <summary>펌웨어 판을 모를 때의 목록.</summary>
    private static readonly IReadOnlyList<FlightModeOption> UnknownRevision =
    [
        Stabilize,
        AltHold,
        new FlightModeOption(5, "Loiter", "Loiter — 펌웨어 판 모름: 0.3.0 이상은 위치 유지, 이전은 고도 유지만"),
    ];
}

/// <summary>
/// 모드 슬롯 번호와 RC 채널 PWM의 대응.
/// </summary>
public static class FlightModeSlots
{
    /// <summary>슬롯의 수.</summary>
    public const int SlotCount = 6;

    /// <summary>모드 채널 값이 없거나 범위 밖일 때 쓰는 기본 채널.</summary>
    public const int DefaultModeChannel = 6;

    /// <summary>슬롯 번호(1~5)의 위쪽 기준 PWM. 그 슬롯의 범위는 이전 슬롯의 위쪽 기준 다음부터 이 값까지이다.</summary>
    public static double UpperBoundOf(int slot) => UpperBounds[slot - 1];

    /// <summary>RC 채널의 PWM을 슬롯 번호로 되돌린다.</summary>
    public static int CalculateSlot(double rcMicroseconds)
    {
        // The first bound at or above the PWM wins, and a value equal to a bound belongs to the
        // lower slot. 1230 gives slot 1, 1231 gives slot 2, and anything above 1749 (or NaN) gives
        // slot 6.
        for (var i = 0; i < UpperBounds.Length; i++)
        {
            if (rcMicroseconds <= UpperBounds[i])
            {
                return i + 1;
            }
        }

        return SlotCount;
    }

    /// <summary>모드 채널 번호. 1~16이 아니면 기본 채널을 쓴다.</summary>
    public static int ModeChannel(double? fltmodeCh) =>
        fltmodeCh is >= 1 and <= RadioLayout.ChannelCount ? (int)fltmodeCh.Value : DefaultModeChannel;

    /// <summary>
    /// Five bounds cover six slots, with the last slot above 1749. They must stay in ascending
    /// order.
    /// </summary>
    private static readonly double[] UpperBounds = [1230, 1360, 1490, 1620, 1749];
}
