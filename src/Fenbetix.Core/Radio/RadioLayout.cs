/*
 * Turns raw RC channel PWM values into channel labels, normalized stick and throttle positions,
 * arm-switch states and a no-signal check. Every method is a pure function over the constants
 * declared here. Stick and throttle normalization share one rule: a calibration span of 100 or
 * less is replaced by 1000 to 2000.
 */
using System;

namespace Fenbetix.Core.Radio;

public static class RadioLayout
{
    public const int ChannelCount = 16;
    public const int CalibratedChannelCount = 8;
    public const int MinPlausiblePwm = 800;
    public const int MaxPlausiblePwm = 2200;
    public const int DefaultMinPwm1To4 = 1050;
    public const int DefaultCenterPwm = 1500;
    public const int DefaultMaxPwm1To4 = 1950;
    public const int DefaultMinPwm5To8 = 1000;
    public const int DefaultMaxPwm5To8 = 2000;
    public const int NoSignalPwm = 880;
    public const double NoSignalTolerance = 5;
    public const int ArmSwitchChannel = 5;
    public const int DefaultRollChannel = 1;
    public const int DefaultPitchChannel = 2;
    public const int DefaultThrottleChannel = 3;
    public const int DefaultYawChannel = 4;
    public const int DefaultFlightModeChannel = 6;

    public const int ArmSwitchOffPwm = 1504;
    public const int ArmSwitchOnPwm = 1506;
    public const string ArmSwitchRetoggleHint = "켜짐 · 시동 안 됨 — 내렸다 올리세요";

    public static string GetChannelName(
        int channel,
        int rollCh = DefaultRollChannel,
        int pitchCh = DefaultPitchChannel,
        int throttleCh = DefaultThrottleChannel,
        int yawCh = DefaultYawChannel,
        int flightModeCh = DefaultFlightModeChannel)
    {
        // Role channels outside 1..16 fall back to their defaults. The checks below then run roll,
        // pitch, throttle, yaw, arm, mode, so when two roles share a channel the earlier one names
        // it; for example, yawCh 5 labels channel 5 as yaw, not arm.
        var roll = rollCh is >= 1 and <= ChannelCount ? rollCh : DefaultRollChannel;
        var pitch = pitchCh is >= 1 and <= ChannelCount ? pitchCh : DefaultPitchChannel;
        var throttle = throttleCh is >= 1 and <= ChannelCount ? throttleCh : DefaultThrottleChannel;
        var yaw = yawCh is >= 1 and <= ChannelCount ? yawCh : DefaultYawChannel;
        var mode = flightModeCh is >= 1 and <= ChannelCount ? flightModeCh : DefaultFlightModeChannel;

        if (channel == roll) return $"{channel} · 롤";
        if (channel == pitch) return $"{channel} · 피치";
        if (channel == throttle) return $"{channel} · 스로틀";
        if (channel == yaw) return $"{channel} · 요";
        if (channel == ArmSwitchChannel) return $"{channel} · 시동";
        if (channel == mode) return $"{channel} · 모드";
        return channel.ToString();
    }

    public static double NormalizeStick(double pwm, double min, double trim, double max, bool reversed, bool isPitch = false)
    {
        if (double.IsNaN(pwm)) return 0;
        // A span of 100 or less counts as uncalibrated and is replaced by 1000..2000. A trim
        // outside the resulting range is then moved to the midpoint.
        if (max <= min + 100) { min = 1000; max = 2000; }
        if (trim < min || trim > max) trim = (min + max) / 2.0;

        double value;
        // Each side of trim is scaled by its own span, so an off-centre trim still reaches -1 and
        // +1 at the ends. With min 1050, trim 1500 and max 1950, a pwm of 1275 gives
        // (1275-1500)/450 = -0.5.
        if (pwm <= trim)
        {
            var span = trim - min;
            value = span > 0 ? (pwm - trim) / span : 0;
        }
        else
        {
            var span = max - trim;
            value = span > 0 ? (pwm - trim) / span : 0;
        }

        value = Math.Clamp(value, -1, 1);
        // Pitch and reversed each flip the sign, so a reversed pitch channel ends up unflipped.
        if (isPitch) value = -value;
        if (reversed) value = -value;
        return value;
    }

    public static double NormalizeThrottle(double pwm, double min, double max, bool reversed)
    {
        if (double.IsNaN(pwm)) return 0;
        if (max <= min + 100) { min = 1000; max = 2000; }

        var range = max - min;
        // For example, pwm 1500 with 1050..1950 gives 450/900 = 0.5, which is still 0.5 when
        // reversed.
        var value = range > 0 ? (pwm - min) / range : 0;
        value = Math.Clamp(value, 0, 1);
        if (reversed) value = 1 - value;
        return value;
    }

    public static int CalculateThrottlePercent(double pwm, double min = DefaultMinPwm1To4, double max = DefaultMaxPwm1To4, bool reversed = false)
    {
        var normalized = NormalizeThrottle(pwm, min, max, reversed);
        var percent = (int)Math.Round(normalized * 100);
        return Math.Clamp(percent, 0, 100);
    }

    public static ArmSwitchPosition EvaluateArmSwitch(double pwm)
    {
        // Above 1505 is a request and 1504 or lower is off, so only values in (1504, 1505] are
        // Boundary. NaN fails both tests and also lands in Boundary.
        if (pwm > ArmSwitchOnPwm - 1) return ArmSwitchPosition.ArmRequested;
        if (pwm <= ArmSwitchOffPwm) return ArmSwitchPosition.Disarmed;
        return ArmSwitchPosition.Boundary;
    }

    public static string GetArmSwitchText(ArmSwitchPosition position)
        => position switch
        {
            ArmSwitchPosition.ArmRequested => "시동 요청",
            ArmSwitchPosition.Disarmed => "시동 해제",
            ArmSwitchPosition.Boundary => "경계",
            _ => "의미 확인 필요",
        };

    public static bool IsNoSignal(double pwm)
    {
        if (double.IsNaN(pwm)) return false;
        // True for 875 to 885 inclusive; NaN never counts as no signal.
        return Math.Abs(pwm - NoSignalPwm) <= NoSignalTolerance;
    }

    public static bool IsNoSignal(System.Collections.Generic.IReadOnlyList<double> pwms)
    {
        // Only the first 16 values are checked, and every one of them must sit at the no-signal
        // level. A shorter list never counts as no signal.
        if (pwms.Count < ChannelCount) return false;
        for (var i = 0; i < ChannelCount; i++)
            if (!IsNoSignal(pwms[i])) return false;
        return true;
    }
}
