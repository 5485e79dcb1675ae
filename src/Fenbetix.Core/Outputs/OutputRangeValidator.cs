using System;

namespace Fenbetix.Core.Outputs;

/// <summary>
/// The MOT_PWM_MIN/MOT_PWM_MAX authoring rule, as a pure function.
/// </summary>
public static class OutputRangeValidator
{
    /// <summary>
    /// The type the xfc01 warning requires and the one FormatPwmType labels as brushed.
    /// </summary>
    public const int Xfc01PwmType = 3;

    public static (bool valid, string? reason) Validate(double? pwmMin, double? pwmMax)
    {
        // A missing bound skips the check; equal values are invalid.
        if (pwmMin is { } lo && pwmMax is { } hi && lo >= hi)
            return (false, "MOT_PWM_MIN은 MOT_PWM_MAX보다 작아야 합니다.");
        return (true, null);
    }

    public static string FormatPwmType(int pwmType) =>
        pwmType switch
        {
            0 => "0 (ESC 펄스)",
            Xfc01PwmType => "3 (브러시드)",
            _ => $"{pwmType} (의미 확인 필요)",
        };

    /// <summary>
    /// The xfc01-only warning: brushed motors need MOT_PWM_TYPE 3; otherwise
    /// motors spin slightly at zero throttle.
    /// Null when the type is 3 or unknown, or when this is not xfc01.
    /// </summary>
    public static string? Xfc01PwmTypeWarning(bool isXfc01, double? fcPwmType)
    {
        // The type is rounded, so 2.6 counts as 3; an unknown type gives no warning.
        if (!isXfc01 || fcPwmType is not { } t || (int)Math.Round(t) == Xfc01PwmType) return null;
        return $"xfc01은 브러시드(MOT_PWM_TYPE {Xfc01PwmType})여야 합니다. " +
               $"지금 {FormatPwmType(t)}이면 스로틀 0에서도 모터가 조금 돕니다.";
    }

    /// <summary>
    /// Uses the same rounding as the warning, so the text shows the type that was compared.
    /// </summary>
    public static string FormatPwmType(double pwmType) =>
        FormatPwmType((int)Math.Round(pwmType));
}
