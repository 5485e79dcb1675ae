/*
 * Holds the parameter name strings the setup screens use as constants, then groups them into four
 * read-only lists by screen area, plus one list that joins all four. The lists refer to the
 * constants rather than repeating the text, so changing a constant's value updates every list that
 * contains it.
 */
namespace Fenbetix.Core.Setup;

/// <summary>
/// Canonical ArduPilot parameter identifiers used by the setup screens.
/// </summary>
public static class SetupParameterNames
{
    /// <summary>
    /// Frame and orientation group; these eight constants make up FrameOrientationParameters in the
    /// same order.
    /// </summary>
    public const string FrameClass = "FRAME_CLASS";
    public const string FrameType = "FRAME_TYPE";
    public const string AhrsOrient = "AHRS_ORIENT";
    public const string MotThstHover = "MOT_THST_HOVER";
    public const string AngleMax = "ANGLE_MAX";
    public const string CompassOrient = "COMPASS_ORIENT";
    public const string CompassUse = "COMPASS_USE";
    public const string CompassDec = "COMPASS_DEC";

    // Flight modes
    public const string FltmodeCh = "FLTMODE_CH";
    /// <summary>
    /// The six mode slots are numbered 1 to 6 and follow FLTMODE_CH in FlightModeParameters.
    /// </summary>
    public const string Fltmode1 = "FLTMODE1";
    public const string Fltmode2 = "FLTMODE2";
    public const string Fltmode3 = "FLTMODE3";
    public const string Fltmode4 = "FLTMODE4";
    public const string Fltmode5 = "FLTMODE5";
    public const string Fltmode6 = "FLTMODE6";

    // Battery
    public const string BattMonitor = "BATT_MONITOR";
    /// <summary>
    /// Eleven battery names, the largest of the four groups.
    /// </summary>
    public const string BattCells = "BATT_CELLS";
    public const string BattCapacity = "BATT_CAPACITY";
    public const string BattLowVolt = "BATT_LOW_VOLT";
    public const string BattCrtVolt = "BATT_CRT_VOLT";
    public const string BattLowTimer = "BATT_LOW_TIMER";
    public const string BattVoltFilt = "BATT_VOLT_FILT";
    public const string BattShunt = "BATT_SHUNT";
    public const string BattVoltMult = "BATT_VOLT_MULT";
    public const string BattFsLowAct = "BATT_FS_LOW_ACT";
    public const string BattFsCrtAct = "BATT_FS_CRT_ACT";

    // Failsafe
    public const string FsThrEnable = "FS_THR_ENABLE";
    public const string FsThrTimeout = "FS_THR_TIMEOUT";
    public const string FsGcsEnable = "FS_GCS_ENABLE";
    public const string FsGcsTimeout = "FS_GCS_TIMEOUT";
    public const string FsImuTimeout = "FS_IMU_TIMEOUT";
    public const string FsCrashAngle = "FS_CRASH_ANGLE";
    public const string FsCrashTime = "FS_CRASH_TIME";
    public const string FsSatPct = "FS_SAT_PCT";
    public const string FsSatTime = "FS_SAT_TIME";

    /// <summary>
    /// Each group list repeats its constants in declaration order, so code iterating a list gets
    /// the names in that order.
    /// </summary>
    public static readonly IReadOnlyList<string> FrameOrientationParameters =
    [
        FrameClass,
        FrameType,
        AhrsOrient,
        MotThstHover,
        AngleMax,
        CompassOrient,
        CompassUse,
        CompassDec,
    ];

    public static readonly IReadOnlyList<string> FlightModeParameters =
    [
        FltmodeCh,
        Fltmode1,
        Fltmode2,
        Fltmode3,
        Fltmode4,
        Fltmode5,
        Fltmode6,
    ];

    public static readonly IReadOnlyList<string> BatteryParameters =
    [
        BattMonitor,
        BattCells,
        BattCapacity,
        BattLowVolt,
        BattCrtVolt,
        BattLowTimer,
        BattVoltFilt,
        BattShunt,
        BattVoltMult,
        BattFsLowAct,
        BattFsCrtAct,
    ];

    public static readonly IReadOnlyList<string> FailsafeParameters =
    [
        FsThrEnable,
        FsThrTimeout,
        FsGcsEnable,
        FsGcsTimeout,
        FsImuTimeout,
        FsCrashAngle,
        FsCrashTime,
        FsSatPct,
        FsSatTime,
    ];

    /// <summary>
    /// Static readonly fields initialize in textual order, so this field must stay below the four
    /// lists; if it were moved above them, the spreads would read null and the type initializer
    /// would throw. The result holds 8 + 7 + 11 + 9 = 35 names in the group order shown, with no
    /// duplicates because each constant is a distinct string.
    /// </summary>
    public static readonly IReadOnlyList<string> AllParameters =
        [
            .. FrameOrientationParameters,
            .. FlightModeParameters,
            .. BatteryParameters,
            .. FailsafeParameters,
        ];
}
