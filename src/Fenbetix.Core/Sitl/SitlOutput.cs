/*
 * Interprets lines from the SITL console: the PID and listen-failure parsers pull numbers out of
 * marker lines, and Describe turns the FENBETIX_* markers emitted by the SitlScripts shell text
 * into readable messages, hiding the PID marker and passing other lines through unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// SITL 콘솔 출력 줄의 해석(출력 형식은 <see cref="SitlScripts"/>를 본다).
/// </summary>
public static partial class SitlOutput
{
    [GeneratedRegex(@"^FENBETIX_PID (\d+)\s*$")]
    private static partial Regex PidPattern();

    [GeneratedRegex(@"cannot listen on port (\d+)")]
    private static partial Regex ListenFailurePattern();

    [GeneratedRegex(@"^FENBETIX_MISSING_TOOL (\S+)\s*$")]
    private static partial Regex MissingToolPattern();

    /// <summary>FENBETIX_PID 표식 줄에서 양수 pid를 읽는다.</summary>
    public static int? TryParsePid(string line)
    {
        var match = PidPattern().Match(line);
        // NumberStyles.None rejects signs and spaces, and a value too large for int fails to
        // parse, so both yield null just like a pid of 0.
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0
            ? pid
            : null;
    }

    public static int? TryParseListenFailure(string line)
    {
        // The pattern is not anchored, so the phrase may appear anywhere in the line.
        var match = ListenFailurePattern().Match(line);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            ? port
            : null;
    }

    /// <summary>보여 줄 문구 — null이면 그냥 지나간다(제어 표식).</summary>
    public static string? Describe(string line)
    {
        // The PID marker is control data for the caller, so null tells the display to skip it.
        if (PidPattern().IsMatch(line))
        {
            return null;
        }

        var missingTool = MissingToolPattern().Match(line);
        if (missingTool is not null && missingTool.Success)
        {
            return "[fenbetix] WSL에 " + missingTool.Groups[1].Value +
                   "가 없습니다. WSL에서 'sudo apt install build-essential'로 빌드 도구를 설치하세요.";
        }

        // Trailing whitespace or a leftover '\r' is removed before the exact marker comparison,
        // but the IMPORTED prefix check and the passthrough use the untrimmed line.
        return line.TrimEnd() switch
        {
            "FENBETIX_NO_SOURCE" => "[fenbetix] firmware 폴더에 sitl/build_sitl.sh가 없습니다. 소스를 먼저 가져오거나 폴더를 확인하세요.",
            "FENBETIX_NO_BINARY" => "[fenbetix] sitl/fc_sitl이 없습니다. 먼저 빌드하세요.",
            "FENBETIX_NO_PYTHON3" => "[fenbetix] python3가 없어 커밋된 drone/board_hwdef_gen.h로 빌드합니다(문제 없음).",
            _ when line.StartsWith("FENBETIX_IMPORTED ", StringComparison.Ordinal) =>
                "[fenbetix] 가져옴: " + line["FENBETIX_IMPORTED ".Length..],
            _ => line
        };
    }

    /// <summary>
    /// Exit code 127 is what the build script uses when gcc or g++ is missing, and also the shell's
    /// command-not-found status.
    /// </summary>
    public static string BuildFailure(int exitCode) =>
        exitCode == 127
            ? "빌드 도구가 없습니다. WSL에서 'sudo apt install build-essential'을 실행하세요."
            : $"빌드 실패(종료 코드 {exitCode}). 아래 기록을 보세요.";
}
