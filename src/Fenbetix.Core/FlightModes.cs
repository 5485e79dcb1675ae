namespace Fenbetix.Core;

using Fenbetix.Core.FpgaFc;

/// <summary>
/// 비행 모드 선택지(fc-vehicle 리비전 3 기준).
/// <para><b>선택지는 Stabilize·AltHold만</b>.
/// Loiter는 실험적이라 운용 비행 선택지에서 뺐고,
/// 드롭다운에는 흐리게 표시만 한다(<see cref="FlightModeAvailability"/>). RTL은 미구현(Stabilize 강등). 뜻을
/// 모르는 모드 번호는 번호 그대로 표시하고 Stabilize로 동작함을 밝힌다 —
/// 가짜 모드 이름으로 오해를 부르지 않는다.</para>
/// </summary>
public static class FlightModes
{
    /// <summary>Stabilize 모드의 공용 protocol 값.</summary>
    public const uint Stabilize = 0;

    /// <summary>AltHold 모드의 공용 protocol 값.</summary>
    public const uint AltHold = 2;

    /// <summary>펌웨어와 공유하는 Loiter 모드 값. 기본 선택지에는 나오지 않는다.</summary>
    public const uint Loiter = 5;

    /// <summary>펌웨어와 공유하는 RTL 모드 값. 현재 Stabilize로 동작한다.</summary>
    public const uint Rtl = 6;

    /// <summary>알려진 모드 목록(<see cref="FlightModeEntry"/>, 드롭다운에 항상 나옴).</summary>
    public static readonly IReadOnlyList<FlightModeEntry> KnownModes =
    [
        new(Stabilize, "Stabilize", "수평 유지", FlightModeAvailability.Selectable),
        new(AltHold, "AltHold", "고도 추정이 없으면 Stabilize로 강등", FlightModeAvailability.Selectable),
        new(Loiter, "Loiter", "실험: 고도 유지만", FlightModeAvailability.Experimental),
        new(Rtl, "RTL", "미구현 — Stabilize로 동작", FlightModeAvailability.Disabled),
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate Id, so every KnownModes entry needs its own number. This
    /// is built at type initialisation.
    /// </summary>
    private static readonly Dictionary<uint, FlightModeEntry> ModeById =
        KnownModes.ToDictionary(m => m.Id);

    /// <summary>모드 번호에 대한 항목(알려지지 않은 번호면 false).</summary>
    public static bool TryGetMode(uint id, out FlightModeEntry mode) =>
        ModeById.TryGetValue(id, out mode!);

    /// <summary>차량이 보고한 모드를 표시 문자열로. 모드가 없으면 "모름"(지어내지 않음).
    /// Loiter·RTL의 표기는 펌웨어 동작 개정(<c>FcFirmwareVersion.BehaviorRevision</c>)에 따라
    /// 달라지고, 개정을 모르면 RTL은 그 사실을 표시한다.</summary>
    public static string Describe(uint? mode, int? revision = 2)
    {
        // Revisions 4 to 8 map to 3. A null revision falls to the default arms, where Loiter shows
        // plainly and RTL says the firmware revision is unknown. With no argument, revision 2 is
        // assumed.
        var behavior = FcFirmwareVersion.BehaviorRevision(revision);
        // An unlisted number such as 9 shows as "모드 9 (Stabilize로 동작)".
        return mode switch
        {
            null => "모름",
            Stabilize => "Stabilize",
            AltHold => "AltHold",
            Loiter => behavior switch
            {
                2 => "Loiter(실험: 고도 유지만)",
                3 => "Loiter",
                _ => "Loiter",
            },
            Rtl => behavior switch
            {
                2 => "RTL(미구현 — Stabilize로 동작)",
                3 => "RTL",
                _ => "RTL(펌웨어 판 모름)",
            },
            _ => $"모드 {mode} (Stabilize로 동작)",
        };
    }
}

/// <summary>비행 모드 카탈로그의 한 줄.</summary>
public sealed record FlightModeEntry(
    uint Id,
    string Name,
    string Description,
    FlightModeAvailability Availability)
{
    /// <summary>Stabilize/AltHold처럼 운용 선택지에 노출하는 모드인지 여부.</summary>
    public bool IsSelectable => Availability == FlightModeAvailability.Selectable;

    /// <summary>드롭다운에서 흐리게 표시할 실험용 모드인지 여부.</summary>
    public bool IsExperimental => Availability == FlightModeAvailability.Experimental;
}
