/*
 * Maps raw flight-controller parameter values onto fixed sets of selectable cards for frame class,
 * frame type and the two sensor orientations. Each FrameChoiceGroup pairs a parameter name and its
 * option list with a function that says which option value a raw value acts as. Resolve rounds the
 * incoming double, applies that function and builds an explanatory note when the value is not
 * exactly a listed option. FrameChoices holds the four configured groups and turns a chosen card
 * icon into a motor layout through MotorLayout.DetermineLayout.
 */
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Outputs;

namespace Fenbetix.Core.Setup;

public sealed record FrameChoiceOption(
    int Value,
    string Label,
    string Caption,
    ChoiceIconKind Icon,
    int YawDegrees = 0);

/// <summary>
/// FcValue is the rounded raw value and SelectedValue the option it acts as, which may be null for
/// an unknown value; all three are null when the input was missing or not finite.
/// </summary>
public sealed record FrameChoiceState(int? SelectedValue, int? FcValue, string? Note)
{
    public bool IsUnlisted => Note is not null;
}

public sealed class FrameChoiceGroup
{
    /// <summary>
    /// Maps a rounded raw value to the option value it acts as, or null when the value is unknown.
    /// </summary>
    private readonly Func<int, int?> _behavesAs;
    /// <summary>
    /// Optional custom note builder; without it Resolve falls back to its own two generic notes.
    /// </summary>
    private readonly Func<int, int?, string?>? _noteFor;

    public FrameChoiceGroup(
        string parameterName,
        IReadOnlyList<FrameChoiceOption> options,
        Func<int, int?> behavesAs,
        Func<int, int?, string?>? noteFor = null)
    {
        ParameterName = parameterName;
        Options = options;
        _behavesAs = behavesAs;
        _noteFor = noteFor;
    }

    public string ParameterName { get; }
    public IReadOnlyList<FrameChoiceOption> Options { get; }

    /// <summary>
    /// Example: 2.4 rounds to 2, which is a listed value but differs from 2.4, so the note path
    /// still runs.
    /// </summary>
    public FrameChoiceState Resolve(double? fcValue)
    {
        // Missing, NaN or infinite input gives an all-null state instead of a guessed selection.
        if (fcValue is null || double.IsNaN(fcValue.Value) || double.IsInfinity(fcValue.Value))
        {
            return new FrameChoiceState(null, null, null);
        }

        var value = (int)Math.Round(fcValue.Value);
        var behavesAs = _behavesAs(value);

        var listed = false;
        for (var index = 0; index < Options.Count; index++)
        {
            if (Options[index].Value == value)
            {
                listed = true;
                break;
            }
        }

        string? note = null;
        // A note is built when the value has no card or when the raw double was not a whole
        // number.
        if (!listed || value != fcValue.Value)
        {
            // A custom builder may return null, which leaves the state not unlisted even for a
            // value with no card.
            if (_noteFor is not null)
            {
                note = _noteFor(value, behavesAs);
            }
            else if (behavesAs is { } known)
            {
                note = $"FC 값 {value} — {known}으로 동작";
            }
            else
            {
                note = $"FC 값 {value} — 알 수 없는 값";
            }
        }

        return new FrameChoiceState(behavesAs, value, note);
    }
}

public static class FrameChoices
{
    /// <summary>
    /// Any value other than 2 acts as 1, so a raw 3 resolves to the quad card with a generic note.
    /// </summary>
    public static readonly FrameChoiceGroup FrameClasses = new(
        "FRAME_CLASS",
        new[]
        {
            new FrameChoiceOption(1, "쿼드", "모터 4개", ChoiceIconKind.Quad),
            new FrameChoiceOption(2, "헥사", "모터 6개", ChoiceIconKind.Hexa),
        },
        value => value == 2 ? 2 : 1);

    /// <summary>
    /// Any value other than 0 is treated as X.
    /// </summary>
    public static readonly FrameChoiceGroup FrameTypes = new(
        "FRAME_TYPE",
        new[]
        {
            new FrameChoiceOption(0, "플러스 (+)", "축 위에 모터", ChoiceIconKind.Plus),
            new FrameChoiceOption(1, "X", "대각선에 모터", ChoiceIconKind.X),
        },
        value => value == 0 ? 0 : 1);

    /// <summary>
    /// Even values 0 to 14 map to themselves, 1 acts as 8 (the upside-down card), and every other
    /// value is unknown.
    /// </summary>
    public static int? AhrsOrientBehavesAs(int value) => value switch
    {
        0 or 2 or 4 or 6 or 8 or 10 or 12 or 14 => value,
        1 => 8,
        _ => null,
    };

    /// <summary>
    /// Same mapping as the AHRS one but without the 1-to-8 alias, so a raw 1 is unknown here.
    /// </summary>
    public static int? CompassOrientBehavesAs(int value) => value switch
    {
        0 or 2 or 4 or 6 or 8 or 10 or 12 or 14 => value,
        _ => null,
    };

    /// <summary>
    /// Known values get no note, even when the raw value was non-integer; only unknown rotations
    /// are flagged, with text asking the user to pick a card.
    /// </summary>
    private static string? CompassOrientNote(int value, int? behavesAs)
    {
        if (behavesAs is not null)
        {
            return null;
        }

        return $"FC 값 {value} — 펌웨어가 모르는 회전이라 나침반 값을 버립니다. 카드 하나를 고르세요.";
    }

    /// <summary>
    /// Flags the 1-as-8 alias and unknown rotations; a raw 3.9 rounds to 4, a known value, and so
    /// gets no note.
    /// </summary>
    private static string? AhrsOrientNote(int value, int? behavesAs)
    {
        if (value == 1 && behavesAs == 8)
        {
            return "FC 값 1 — 8(거꾸로)과 같음";
        }

        if (behavesAs is null)
        {
            return $"FC 값 {value} — 알 수 없는 회전";
        }

        return null;
    }

    public static readonly FrameChoiceGroup AhrsOrients = new(
        "AHRS_ORIENT",
        new[]
        {
            new FrameChoiceOption(0, "정방향", "센서 = 기체 축", ChoiceIconKind.Board),
            new FrameChoiceOption(2, "yaw 90°", "90° 돌려 장착", ChoiceIconKind.Board, YawDegrees: 90),
            new FrameChoiceOption(4, "yaw 180°", "180° 돌려 장착", ChoiceIconKind.Board, YawDegrees: 180),
            new FrameChoiceOption(6, "yaw 270°", "270° 돌려 장착", ChoiceIconKind.Board, YawDegrees: 270),
            new FrameChoiceOption(8, "거꾸로", "뒤집어 장착", ChoiceIconKind.BoardUpsideDown),
            new FrameChoiceOption(10, "거꾸로 90°", "뒤집고 90° 돌림", ChoiceIconKind.BoardUpsideDown, YawDegrees: 90),
            new FrameChoiceOption(12, "거꾸로 180°", "뒤집고 180° 돌림", ChoiceIconKind.BoardUpsideDown, YawDegrees: 180),
            new FrameChoiceOption(14, "거꾸로 270°", "뒤집고 270° 돌림", ChoiceIconKind.BoardUpsideDown, YawDegrees: 270),
        },
        AhrsOrientBehavesAs,
        AhrsOrientNote);

    /// <summary>
    /// Reuses the AHRS option list, so both orientation groups show the same eight cards.
    /// </summary>
    public static readonly FrameChoiceGroup CompassOrients = new(
        "COMPASS_ORIENT",
        AhrsOrients.Options,
        CompassOrientBehavesAs,
        CompassOrientNote);

    /// <summary>
    /// Quad and Hexa fix the class and use type 1; Plus and X keep the selected class, or 1 when
    /// none is selected; any other icon gives Unknown.
    /// </summary>
    public static MotorLayoutInfo LayoutFor(
        ChoiceIconKind icon,
        int? selectedClass,
        int? protocolRevision = null)
    {
        var cls = selectedClass ?? 1;
        return icon switch
        {
            ChoiceIconKind.Quad => MotorLayout.DetermineLayout(1, 1, protocolRevision),
            ChoiceIconKind.Hexa => MotorLayout.DetermineLayout(2, 1, protocolRevision),
            ChoiceIconKind.Plus => MotorLayout.DetermineLayout(cls, 0, protocolRevision),
            ChoiceIconKind.X => MotorLayout.DetermineLayout(cls, 1, protocolRevision),
            _ => MotorLayoutInfo.Unknown,
        };
    }
}
