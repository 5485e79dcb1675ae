/*
 * Maps channel names of the form "prefix.body" to display text and sort order, for both groups and
 * items. GroupOf reads the text before the first dot and uses a fixed table. Unknown prefixes get
 * their upper-cased name and order 1000, which sorts them after every known group. ItemOf first
 * tries a fixed per-channel table. Otherwise it takes the number at the end of the body as both
 * the title and the order, and if there is none it uses the body itself with order 10000.
 */
namespace Fenbetix.Core;

/// <summary>그룹(prefix) 표시 정의.</summary>
public sealed record TelemetryGroupInfo(string Key, string Title, int Order);

/// <summary>
/// 텔레메트리 표시 정의.
/// 받은 모든 값을 표시하며, 문구·정렬만 정의한다.
/// </summary>
public static class TelemetryLayout
{
    /// <summary>
    /// Order values do not follow the order of the entries here: imu, imu1, vibe and mag (15–18)
    /// sort between att (10) and hud (20).
    /// </summary>
    private static readonly Dictionary<string, TelemetryGroupInfo> Groups =
        new(StringComparer.Ordinal)
        {
            ["att"] = new("att", "ATT · 자세", 10),
            ["hud"] = new("hud", "HUD · 속도·고도", 20),
            ["rc"] = new("rc", "RC · 수신기 입력", 30),
            ["servo"] = new("servo", "SERVO · 출력", 40),
            ["bat"] = new("bat", "BAT · 배터리", 50),
            ["power"] = new("power", "POWER · 보드 전원", 60),
            ["sys"] = new("sys", "SYS · CPU·루프", 70),
            ["temp"] = new("temp", "TEMP · 온도", 80),
            ["gps"] = new("gps", "GPS", 90),
            ["pos"] = new("pos", "POS · 로컬 위치(첫 fix 기준)", 95),
            ["imu"] = new("imu", "IMU · 가속도·자이로", 15),
            ["imu1"] = new("imu1", "IMU1 · 둘째 IMU(보정 전)", 16),
            ["vibe"] = new("vibe", "VIBE · 자이로 진동", 17),
            ["mag"] = new("mag", "MAG · 자력계", 18),
        };

    /// <summary>알려진 채널의 표시 이름·순서. 알려지지 않은 prefix도 끝에 붙인다.</summary>
    public static TelemetryGroupInfo GroupOf(string channel)
    {
        var dot = channel.IndexOf('.');
        // A name with no dot, or one that starts with a dot, falls into "etc". For example,
        // "servo.out3" gives "servo", and "x" gives "etc", which is not in the table, so the
        // result is ("etc", "ETC", 1000).
        var prefix = dot > 0 ? channel[..dot] : "etc";
        return Groups.TryGetValue(prefix, out var info)
            ? info
            : new TelemetryGroupInfo(prefix, prefix.ToUpperInvariant(), 1000);
    }

    /// <summary>항목 문구와 그룹 안 순서. 모르는 채널은 본문 끝의 숫자를 쓴다.</summary>
    public static (string Title, int Module) ItemOf(string channel)
    {
        if (Items.TryGetValue(channel, out var item)) return item;
        // A name with no dot keeps the whole name as the body.
        var dot = channel.IndexOf('.');
        var body = dot > 0 ? channel[(dot + 1)..] : channel;
        // Scans back from the end over ASCII digits. For "servo.out3", the body is "out3", start
        // stops at 3 and the result is ("3", 3); for "rc.ch12" it is ("12", 12).
        var start = body.Length;
        while (start > 0 && char.IsAsciiDigit(body[start - 1])) start--;
        // If there are no trailing digits, or the digits overflow int, TryParse fails and the code
        // falls through to the body text.
        if (start < body.Length && int.TryParse(body.AsSpan(start), out var module))
        {
            return (module.ToString(System.Globalization.CultureInfo.InvariantCulture), module);
        }

        // An order of 10000 places items without a number after every numbered or listed item in
        // the group.
        return (body, 10000);
    }

    /// <summary>채널 → 표시 이름과 그룹 안 순서.</summary>
    private static readonly Dictionary<string, (string Title, int Module)> Items =
        new(StringComparer.Ordinal)
        {
            ["att.roll"] = ("Roll", 1),
            ["att.pitch"] = ("Pitch", 2),
            ["att.yaw"] = ("Yaw", 3),
            ["hud.groundspeed"] = ("대지속도", 1),
            ["hud.alt"] = ("고도(기압)", 2),
            ["hud.climb"] = ("상승률", 3),
            ["hud.throttle"] = ("스로틀", 4),
            ["bat.voltage"] = ("전압", 1),
            ["bat.current"] = ("전류", 2),
            ["bat.remaining"] = ("잔량", 3),
            ["gps.fix"] = ("Fix", 1),
            ["gps.sats"] = ("위성 수", 2),
            ["gps.lat"] = ("위도", 3),
            ["gps.lon"] = ("경도", 4),
            ["imu.acc_x"] = ("가속도 X", 1),
            ["imu.acc_y"] = ("가속도 Y", 2),
            ["imu.acc_z"] = ("가속도 Z", 3),
            ["imu.gyro_x"] = ("자이로 X", 4),
            ["imu.gyro_y"] = ("자이로 Y", 5),
            ["imu.gyro_z"] = ("자이로 Z", 6),
            ["imu1.acc_x"] = ("가속도 X", 1),
            ["imu1.acc_y"] = ("가속도 Y", 2),
            ["imu1.acc_z"] = ("가속도 Z", 3),
            ["imu1.gyro_x"] = ("자이로 X", 4),
            ["imu1.gyro_y"] = ("자이로 Y", 5),
            ["imu1.gyro_z"] = ("자이로 Z", 6),
            ["imu1.temp"] = ("온도", 7),
            ["sys.imu_shz"] = ("IMU 샘플링", 20),
            ["sys.imu_lost"] = ("IMU 손실 샘플", 21),
            ["sys.imu1_shz"] = ("IMU1 샘플링", 22),
            ["sys.imu1_lost"] = ("IMU1 손실 샘플", 23),
            ["mag.field"] = ("세기", 1),
            ["vibe.x"] = ("X", 1),
            ["vibe.y"] = ("Y", 2),
            ["vibe.z"] = ("Z", 3),
            ["pos.n"] = ("북", 1),
            ["pos.e"] = ("동", 2),
            ["pos.up"] = ("고도(추정 기준)", 3),
            ["pos.vn"] = ("북 속도", 4),
            ["pos.ve"] = ("동 속도", 5),
            ["pos.vup"] = ("상승 속도", 6),
        };
}
