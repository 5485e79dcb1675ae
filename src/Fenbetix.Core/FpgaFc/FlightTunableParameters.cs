namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 시동(ARMED) 상태에서 FC가 PARAM_SET을 받아들이는 PID 이득. FC의 PARAM_SET 수용부는
/// 시동 중에는 이 목록만 받고, 그 밖의 parameter_set_to_slot 매핑은 정지 상태(state_idle)에서만 열린다.
/// 그래서 지시사항 반영(페이로드 tx_period_ms 등)이나 안전 파라미터 쓰기를 시동 중에 하려 해도 FC가 받지 않는다.
/// 60af577 FC api_telemetry_parameter_downlink.cpp의 parameter_set_to_slot, 40ad722
/// source/dsp/config.h의 ARMED_TEST_ENABLED + tunable_param_indices와 맞춘 목록이다. FC 쪽 수용부가 바뀌면 이것도 바꾼다.
/// </summary>
public static class FlightTunableParameters
{
    /// <summary>
    /// Matching ignores case, so "atc_rat_rll_p" also matches. The set holds 19 names, which Count
    /// reports. Add a name only once the FC accepts it while armed; otherwise the write passes this
    /// check and the FC still refuses it.
    /// </summary>
    static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "ATC_RAT_RLL_P", "ATC_RAT_RLL_I", "ATC_RAT_RLL_D", "ATC_RAT_RLL_IMAX",
        "ATC_RAT_PIT_P", "ATC_RAT_PIT_I", "ATC_RAT_PIT_D", "ATC_RAT_PIT_IMAX",
        "ATC_RAT_YAW_P", "ATC_RAT_YAW_I", "ATC_RAT_YAW_D", "ATC_RAT_YAW_IMAX",
        "ATC_ANG_RLL_P", "ATC_ANG_PIT_P", "ATC_ANG_YAW_P",
        "PSC_POSZ_P", "PSC_ALT_I", "PSC_ALT_D", "PSC_ALT_IMAX",
    };

    /// <summary>시동 중에 쓸 수 있는 파라미터 수. PID 이득만 센다.</summary>
    public static int Count => Names.Count;

    /// <summary>이름의 별칭 후보 가운데 하나라도 목록에 있으면 시동 중 쓰기를 허용한다.
    /// 그래서 화면에 표시되는 이름이 달라도 같은 파라미터는 같게 판정된다.</summary>
    public static bool IsTunableWhileArmed(string name) =>
        ParameterNameAliases.Candidates(name).Any(Names.Contains);

    /// <summary>시동 중 쓸 수 없는 파라미터를 거절할 때 화면과 로그에 보여 줄 문장.</summary>
    public static string ArmedRefusal(string name) =>
        $"시동 중에는 '{name}'을 쓸 수 없습니다. FC는 시동 중 PID 이득(ATC_RAT_*·ATC_ANG_*·PSC_POSZ_P·PSC_ALT_*)만 받습니다. 시동을 끈 뒤 쓰세요.";
}
