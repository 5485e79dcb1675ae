/*
 * Provides static Avalonia value converters for bindings. Three of them test a ConnectionMode
 * against a single case, and the rest map liveness, message severity and staleness to brushes, an
 * opacity and a tooltip. Every brush is an immutable instance created once and shared by all
 * bindings.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels;

/// <summary>연결 수단·생존·심각도·오래된 값 표시에 쓰는 변환기.</summary>
public static class ModeConverters
{
    public static readonly IValueConverter IsTcp =
        new FuncValueConverter<ConnectionMode, bool>(mode => mode is ConnectionMode.Tcp);

    public static readonly IValueConverter IsUdp =
        new FuncValueConverter<ConnectionMode, bool>(mode => mode is ConnectionMode.Udp);

    public static readonly IValueConverter IsSerial =
        new FuncValueConverter<ConnectionMode, bool>(mode => mode is ConnectionMode.Serial);

    private static readonly IImmutableSolidColorBrush AliveGreen =
        new ImmutableSolidColorBrush(Color.FromRgb(0x10, 0x78, 0x3C));

    private static readonly IImmutableSolidColorBrush NotAliveAmber =
        new ImmutableSolidColorBrush(Color.FromRgb(0x8A, 0x3F, 0x00));

    public static readonly IValueConverter AliveBrush =
        new FuncValueConverter<bool, IBrush>(alive => alive ? AliveGreen : NotAliveAmber);

    // 심각도 0~3은 오류, 4는 경고, 그 밖은 정보.
    public static readonly IValueConverter SeverityBrush =
        new FuncValueConverter<byte, IBrush>(BrushForSeverity);

    private static readonly IImmutableSolidColorBrush SeverityError =
        new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));

    private static readonly IImmutableSolidColorBrush SeverityWarning =
        new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0xD4, 0x79));

    private static readonly IImmutableSolidColorBrush SeverityInfo =
        new ImmutableSolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));

    /// <summary>
    /// Because severity is a byte, the first arm covers 0 through 3. For example, 2 gives the error
    /// brush, 4 the warning brush, and 6 or 255 the info brush.
    /// </summary>
    public static IBrush BrushForSeverity(byte severity) => severity switch
    {
        <= 3 => SeverityError,
        4 => SeverityWarning,
        _ => SeverityInfo,
    };

    /// <summary>
    /// Stale values are dimmed to 45% opacity and fresh values are fully opaque.
    /// </summary>
    public static readonly IValueConverter StaleOpacity =
        new FuncValueConverter<bool, double>(stale => stale ? 0.45 : 1d);

    /// <summary>
    /// The tooltip text is produced only for stale values; fresh values get null.
    /// </summary>
    public static readonly IValueConverter StaleTip =
        new FuncValueConverter<bool, string?>(stale => stale
            ? "3초 넘게 새 값이 오지 않았습니다. 연결이 끊겼거나 FC가 이 메시지를 보내지 않고 있습니다(예: GPS fix 없음)."
            : null);
}
