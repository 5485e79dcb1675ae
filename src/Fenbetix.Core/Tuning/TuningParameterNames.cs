/*
 * Names the 31 tuning parameters as string constants, groups them into lists by control loop or
 * filter, and maps each name to a Korean description for display. The lists are built from the
 * constants, and AllParameters concatenates the groups, so a new name must be added to a constant,
 * a group list and the description switch to appear everywhere.
 */
namespace Fenbetix.Core.Tuning;

public static class TuningParameterNames
{
    public const string AtcRatRllP = "ATC_RAT_RLL_P";
    public const string AtcRatRllI = "ATC_RAT_RLL_I";
    public const string AtcRatRllD = "ATC_RAT_RLL_D";
    public const string AtcRatRllImax = "ATC_RAT_RLL_IMAX";

    public const string AtcRatPitP = "ATC_RAT_PIT_P";
    public const string AtcRatPitI = "ATC_RAT_PIT_I";
    public const string AtcRatPitD = "ATC_RAT_PIT_D";
    public const string AtcRatPitImax = "ATC_RAT_PIT_IMAX";

    public const string AtcRatYawP = "ATC_RAT_YAW_P";
    public const string AtcRatYawI = "ATC_RAT_YAW_I";
    public const string AtcRatYawD = "ATC_RAT_YAW_D";
    public const string AtcRatYawImax = "ATC_RAT_YAW_IMAX";

    /// <summary>
    /// The angle loop has only a P gain per axis, so this group has three entries instead of four.
    /// </summary>
    public const string AtcAngRllP = "ATC_ANG_RLL_P";
    public const string AtcAngPitP = "ATC_ANG_PIT_P";
    public const string AtcAngYawP = "ATC_ANG_YAW_P";

    /// <summary>
    /// The altitude group mixes a PSC_POSZ_ name for P with PSC_ALT_ names for I, D and IMAX.
    /// </summary>
    public const string PscPosZP = "PSC_POSZ_P";
    public const string PscAltI = "PSC_ALT_I";
    public const string PscAltD = "PSC_ALT_D";
    public const string PscAltImax = "PSC_ALT_IMAX";

    public const string InsGyroFilter = "INS_GYRO_FILTER";
    public const string InsAccelFilter = "INS_ACCEL_FILTER";
    public const string InsNotchFreq = "INS_NOTCH_FREQ";
    public const string InsNotchBw = "INS_NOTCH_BW";

    /// <summary>
    /// Seven PL_IMUF_ settings: an enable switch, cutoff and order for gyro and accelerometer, and
    /// a notch frequency and Q.
    /// </summary>
    public const string PlImufEn = "PL_IMUF_EN";
    public const string PlImufGHz = "PL_IMUF_G_HZ";
    public const string PlImufGN = "PL_IMUF_G_N";
    public const string PlImufAHz = "PL_IMUF_A_HZ";
    public const string PlImufAN = "PL_IMUF_A_N";
    public const string PlImufNtchHz = "PL_IMUF_NTCH_HZ";
    public const string PlImufNtchQ = "PL_IMUF_NTCH_Q";

    public const string XfCtrlDiv = "XF_CTRL_DIV";

    /// <summary>
    /// The group lists keep the P, I, D, IMAX order of the constants, which is also the order used
    /// by the linked roll and pitch lookups.
    /// </summary>
    public static readonly IReadOnlyList<string> RateRollParameters =
    [
        AtcRatRllP,
        AtcRatRllI,
        AtcRatRllD,
        AtcRatRllImax
    ];

    public static readonly IReadOnlyList<string> RatePitchParameters =
    [
        AtcRatPitP,
        AtcRatPitI,
        AtcRatPitD,
        AtcRatPitImax
    ];

    public static readonly IReadOnlyList<string> RateYawParameters =
    [
        AtcRatYawP,
        AtcRatYawI,
        AtcRatYawD,
        AtcRatYawImax
    ];

    public static readonly IReadOnlyList<string> AngleParameters =
    [
        AtcAngRllP,
        AtcAngPitP,
        AtcAngYawP
    ];

    public static readonly IReadOnlyList<string> AltitudeParameters =
    [
        PscPosZP,
        PscAltI,
        PscAltD,
        PscAltImax
    ];

    /// <summary>
    /// Besides the four INS_ filters, this list also holds the PL_IMUF_ settings and XF_CTRL_DIV,
    /// giving twelve entries.
    /// </summary>
    public static readonly IReadOnlyList<string> FilterParameters =
    [
        InsGyroFilter,
        InsAccelFilter,
        InsNotchFreq,
        InsNotchBw,
        PlImufEn,
        PlImufGHz,
        PlImufGN,
        PlImufAHz,
        PlImufAN,
        PlImufNtchHz,
        PlImufNtchQ,
        XfCtrlDiv
    ];

    /// <summary>
    /// Concatenates the groups in order: twelve rate names, three angle, four altitude and twelve
    /// filter entries, 31 in all, with each constant appearing once.
    /// </summary>
    public static readonly IReadOnlyList<string> AllParameters =
    [
        .. RateRollParameters,
        .. RatePitchParameters,
        .. RateYawParameters,
        .. AngleParameters,
        .. AltitudeParameters,
        .. FilterParameters
    ];

    /// <summary>
    /// Matching is exact and case-sensitive, so "atc_rat_rll_p" or any unlisted name falls through
    /// to the fallback text instead of throwing.
    /// </summary>
    public static string GetDescription(string name) => name switch
    {
        AtcRatRllP => "롤 각속도 P 게인",
        AtcRatRllI => "롤 각속도 I 게인",
        AtcRatRllD => "롤 각속도 D 게인",
        AtcRatRllImax => "롤 각속도 적분 한계",
        AtcRatPitP => "피치 각속도 P 게인",
        AtcRatPitI => "피치 각속도 I 게인",
        AtcRatPitD => "피치 각속도 D 게인",
        AtcRatPitImax => "피치 각속도 적분 한계",
        AtcRatYawP => "요 각속도 P 게인",
        AtcRatYawI => "요 각속도 I 게인",
        AtcRatYawD => "요 각속도 D 게인",
        AtcRatYawImax => "요 각속도 적분 한계",
        AtcAngRllP => "롤 각도 P 게인",
        AtcAngPitP => "피치 각도 P 게인",
        AtcAngYawP => "요 각도 P 게인",
        PscPosZP => "고도 제어 P 게인",
        PscAltI => "고도 제어 I 게인",
        PscAltD => "고도 제어 D 게인",
        PscAltImax => "고도 제어 적분 한계",
        InsGyroFilter => "자이로 저역통과 필터 주파수 (Hz)",
        InsAccelFilter => "가속도 저역통과 필터 주파수 (Hz)",
        InsNotchFreq => "자이로 노치 필터 중심 주파수 (Hz, 0=끔)",
        InsNotchBw => "자이로 노치 필터 대역폭 (Hz)",
        PlImufEn => "PL IMU 필터 (0 끔 / 1 켬 / 2 평균 모드)",
        PlImufGHz => "PL 자이로 차단 주파수 (Hz)",
        PlImufGN => "PL 자이로 필터 차수",
        PlImufAHz => "PL 가속도 차단 주파수 (Hz)",
        PlImufAN => "PL 가속도 필터 차수",
        PlImufNtchHz => "PL 노치 필터 중심 주파수 (Hz)",
        PlImufNtchQ => "PL 노치 필터 Q 인자",
        XfCtrlDiv => "제어 루프 분주비 (1: 1kHz, 2: 500Hz)",
        _ => "의미 확인 필요"
    };
}
