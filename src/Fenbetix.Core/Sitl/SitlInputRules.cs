/*
 * Pure checks and conversions for SITL input: each Check method returns null when the value is
 * acceptable or a user-facing message, and each TryParse method returns the same kind of message
 * while setting its out value, which stays 0 on failure. The folder helpers derive the WSL import
 * path from the work folder and a git ref, and ReservedRangeHint adds an advisory message for a
 * port block that is otherwise valid.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// SITL 입력 검증·조립의 순수 함수 모음. 셸에 넘기는 값은 따로
/// 인용한다(<see cref="ShellQuote"/>).
/// </summary>
public static partial class SitlInputRules
{
    /// <summary>SITL은 base 포트부터 base+5까지 쓴다.</summary>
    public const int LastPortOffset = 5;

    public const int MavlinkOffset = 0;

    public const int ConsoleOffset = 2;

    public const int DefaultBasePort = 6760;

    public const int SuggestedPortStep = 10;

    /// <summary>
    /// Ports below 1024 are privileged on POSIX systems.
    /// </summary>
    public const int MinBasePort = 1024;

    /// <summary>
    /// 65530 plus LastPortOffset is 65535, the highest port number, so the whole block base..base+5
    /// always fits.
    /// </summary>
    public const int MaxBasePort = 65530;

    public const string DefaultWorkFolder = "~/fenbetix-sitl";

    public const string DefaultWindowsClonePath = "D:\\zalnorel\\fpga\\tang_primer_fc";

    public const string DefaultGitRef = "origin/fw-layered";

    public const string LocalHeadRef = "HEAD";

    /// <summary>WSL 배포판 이름으로 안전한 글자만.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex DistroPattern();

    /// <summary>
    /// Only upper-case names with the SITL_ prefix pass, so general variables such as PATH cannot
    /// be set this way.
    /// </summary>
    [GeneratedRegex(@"^SITL_[A-Z0-9_]+$")]
    private static partial Regex EnvNamePattern();

    public static string? CheckDistro(string distro)
    {
        if (string.IsNullOrWhiteSpace(distro))
        {
            return "WSL 배포판을 고르세요.";
        }

        return DistroPattern().IsMatch(distro) ? null : $"배포판 이름 '{distro}'을(를) 쓸 수 없습니다.";
    }

    /// <summary>
    /// WSL 안의 POSIX 경로 — /나 ~로 시작해야 하고, 제어 글자·'..'·루트는
    /// 막는다.
    /// </summary>
    public static string? CheckWslPath(string path, string what)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return $"{what}를 입력하세요.";
        }

        // char.IsControl covers newline, carriage return and tab, which could otherwise split a
        // shell line.
        if (path.Any(char.IsControl))
        {
            return $"{what}에 줄바꿈·제어 글자를 넣을 수 없습니다.";
        }

        // Only "~" and "~/..." count as home paths; "~user" and relative paths such as "sitl" are
        // rejected.
        if (!path.StartsWith('/') && path != "~" && !path.StartsWith("~/", StringComparison.Ordinal))
        {
            return $"{what}는 /나 ~/로 시작해야 합니다(WSL 안의 경로).";
        }

        // Empty entries are dropped, so "a//b" is accepted; only a component that is exactly ".."
        // is refused, not "a..b".
        var components = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (components.Any(part => part == ".."))
        {
            return $"{what}에 '..'를 쓸 수 없습니다.";
        }

        // "/" or "///" leave no components and are refused, while "~" also has none but is allowed
        // because it does not start with '/'.
        if (path.StartsWith('/') && components.Length == 0)
        {
            return $"{what}로 루트(/)를 쓸 수 없습니다.";
        }

        return null;
    }

    /// <summary>
    /// 받아올 ref — 옵션 꼴(-로 시작)·공백·제어 글자·두 점(범위 꼴)을 막는다.
    /// </summary>
    public static string? CheckGitRef(string gitRef)
    {
        if (string.IsNullOrWhiteSpace(gitRef))
        {
            return "가져올 ref를 입력하세요.";
        }

        // A leading '-' would make git read the ref as an option, and ".." is git's range syntax.
        if (gitRef.StartsWith('-') ||
            gitRef.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) ||
            gitRef.Contains("..", StringComparison.Ordinal))
        {
            return $"ref '{gitRef}'를 쓸 수 없습니다.";
        }

        return null;
    }

    /// <summary>
    /// WSL 폴더 이름은 ref만으로 정한다 — 영숫자·'-'·'.'·'_' 밖의 글자는
    /// '-'로 바꾸고, 남는 것이 없으면 "src"를 쓴다.
    /// </summary>
    public static string SanitizeRef(string gitRef)
    {
        var builder = new System.Text.StringBuilder(gitRef.Length);
        // Only surrounding whitespace is trimmed first; for example "origin/fw-layered" becomes
        // "origin-fw-layered", and "///" becomes "---", trims to empty and falls back to "src".
        foreach (var ch in gitRef.Trim())
        {
            builder.Append(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '-');
        }

        var name = builder.ToString().Trim('-', '.');
        return name.Length == 0 ? "src" : name;
    }

    /// <summary>가져온 firmware가 놓이는 WSL 폴더(작업 폴더 + ref 이름).</summary>
    public static string ImportFolder(string workFolder, string gitRef) =>
        workFolder.TrimEnd('/') + "/" + SanitizeRef(gitRef);

    public static string ImportedFirmwareFolder(string workFolder, string gitRef) =>
        ImportFolder(workFolder, gitRef) + "/firmware";

    public static string? TryParseBasePort(string? text, out int port)
    {
        port = 0;
        // A null text makes TryParse fail, so the message shows an empty value.
        if (!int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return $"base 포트 '{text}'를 숫자로 읽을 수 없습니다.";
        }

        if (parsed < MinBasePort || parsed > MaxBasePort)
        {
            return $"base 포트는 {MinBasePort}~{MaxBasePort}여야 합니다(base+{LastPortOffset}까지 씁니다).";
        }

        port = parsed;
        return null;
    }

    /// <summary>실행 시간(초) — 0은 끝없이, 빈칸이면 0.</summary>
    public static string? TryParseDuration(string? text, out int seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Negative numbers are refused here, while blank input has already returned null with 0,
        // meaning no time limit.
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ||
            parsed < 0)
        {
            return $"실행 시간 '{text}'는 0 이상의 정수(초)여야 합니다. 0은 끝없이.";
        }

        seconds = parsed;
        return null;
    }

    /// <summary>base~base+5가 Windows 예약 범위(5679–5778)에 걸리면 알림 문구.</summary>
    public static string? ReservedRangeHint(int basePort)
    {
        // Returns null only when the block base..base+5 lies wholly outside 5679..5778; for
        // example base 5673 ends at 5678 and gets no hint, but base 5674 ends at 5679 and does.
        if (basePort > 5778 || basePort + LastPortOffset < 5679)
        {
            return null;
        }

        return "이 포트 범위는 Windows가 예약했을 수 있습니다(5679–5778). 열리지 않으면 6760처럼 다른 base 포트를 쓰세요.";
    }

    public static string? CheckEnvironment(string name, string value)
    {
        if (!EnvNamePattern().IsMatch(name))
        {
            return $"환경 변수 이름 '{name}'을(를) 쓸 수 없습니다.";
        }

        return value.Any(char.IsControl) ? $"{name} 값에 줄바꿈·제어 글자를 넣을 수 없습니다." : null;
    }
}
