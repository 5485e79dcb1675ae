using System.Globalization;
using System.Linq;
using System.Text;
using Fenbetix.Abstractions.Sitl;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// SITL 셸 스크립트 조립 — 빌드는 firmware 안의 sitl/build_sitl.sh를
/// 실행한다. 사용자 입력은 모두 인용해서 넣는다(<see cref="ShellQuote"/>).
/// </summary>
public static class SitlScripts
{
    /// <summary>표준 입력으로 들어온 tar 묶음을 폴더에 푼다 — 기존 firmware
    /// 폴더는 먼저 지운다.</summary>
    public static string Extract(string wslFolder)
    {
        var dir = ShellQuote.QuotePath(wslFolder);
        // set -e stops the script at the first failed step, so the IMPORTED line is only printed
        // after a successful extract.
        return "set -e\n" +
               $"mkdir -p {dir}\n" +
               $"rm -rf {dir}/firmware\n" +
               $"tar -x -C {dir}\n" +
               $"test -f {dir}/firmware/sitl/build_sitl.sh || {{ echo 'FENBETIX_NO_SOURCE'; exit 2; }}\n" +
               $"echo \"FENBETIX_IMPORTED $(cd {dir}/firmware && pwd)\"\n";
    }

    public static string Build(SitlBuildRequest request)
    {
        var dir = ShellQuote.QuotePath(request.FirmwareFolder);
        var defs = SitlDefs(request.Bmp581, request.Mmc5983);

        var builder = new StringBuilder();
        builder.Append(CultureInfo.InvariantCulture, $"cd {dir} || {{ echo 'FENBETIX_NO_SOURCE'; exit 2; }}\n");
        // This relative test only works because the cd above succeeded.
        builder.Append("[ -f sitl/build_sitl.sh ] || { echo 'FENBETIX_NO_SOURCE'; exit 2; }\n");

        // 도구 누락을 눈에 보이는 표식으로 남긴다.
        builder.Append("for t in gcc g++; do command -v \"$t\" >/dev/null 2>&1 || { echo \"FENBETIX_MISSING_TOOL $t\"; exit 127; }; done\n");
        // A missing python3 only warns; the build goes on.
        builder.Append("command -v python3 >/dev/null 2>&1 || echo 'FENBETIX_NO_PYTHON3'\n");

        // 선택한 보드 기능을 SITL_DEFS로 넘긴다.
        builder.Append(
            string.IsNullOrEmpty(defs)
                ? "unset SITL_DEFS\n"
                : "SITL_DEFS=" + ShellQuote.Quote(defs) + "\nexport SITL_DEFS\n");

        // exec makes the script's exit code the build script's own. 2>&1 sends errors into the
        // same log.
        builder.Append("exec sh sitl/build_sitl.sh 2>&1\n");
        return builder.ToString();
    }

    /// <summary>
    /// SITL_DEFS 값 — 선택된 보드 기능을 -D 플래그 줄로 옮긴다(아무것도
    /// 고르지 않으면 빈 줄).
    /// </summary>
    public static string SitlDefs(bool bmp581, bool mmc5983) =>
        string.Join(' ', new[]
        {
            bmp581 ? "-DSITL_BMP581" : null,
            mmc5983 ? "-DSITL_MMC5983" : null
        }.OfType<string>());

    /// <summary>
    /// 실행 — 환경 변수는 검사한 뒤 인용해서 넘기고, <c>exec</c>로 셸의 pid가
    /// 곧 SITL 프로세스의 pid가 되게 한다(<see cref="Stop"/>).
    /// </summary>
    public static string Run(SitlRunRequest request)
    {
        // Every pair is checked before any text is built, so one bad entry throws and no script is
        // returned.
        foreach (var (variable, value) in request.Environment)
        {
            var problem = SitlInputRules.CheckEnvironment(variable, value);
            if (problem is not null)
            {
                throw new ArgumentException(problem, nameof(request));
            }
        }

        var dir = ShellQuote.QuotePath(request.FirmwareFolder);
        // Each pair becomes one quoted word, for example 'SITL_X=a b'. With no pairs this is empty
        // and the line reads "exec env "$@"".
        var environment = string.Concat(
            request.Environment.Select(pair => " " + ShellQuote.Quote(pair.Key + "=" + pair.Value)));

        var builder = new StringBuilder();
        builder.Append(CultureInfo.InvariantCulture, $"cd {dir}/sitl || {{ echo 'FENBETIX_NO_SOURCE'; exit 2; }}\n");
        builder.Append("[ -x ./fc_sitl ] || { echo 'FENBETIX_NO_BINARY'; exit 2; }\n");

        // pid를 알린 다음 exec로 SITL 프로세스가 되게 한다.
        builder.Append("echo \"FENBETIX_PID $$\"\n");
        // Duration and base port are ints, so they go in unquoted.
        builder.Append(CultureInfo.InvariantCulture, $"set -- ./fc_sitl {request.DurationSeconds} {request.BasePort}\n");

        // stdbuf가 있으면 표준 출력·오류를 줄 단위로 밀어낸다.
        builder.Append("if command -v stdbuf >/dev/null 2>&1; then set -- stdbuf -oL -eL \"$@\"; fi\n");
        // env in turn execs the command, so the pid echoed above stays the SITL process's pid.
        // </dev/null keeps it off the script's input.
        builder.Append(CultureInfo.InvariantCulture, $"exec env{environment} \"$@\" </dev/null 2>&1\n");
        return builder.ToString();
    }

    /// <summary>종료 — pid가 아직 fc_sitl일 때만 TERM을 보내고, 0.1초 간격으로
    /// 2초 기다린 뒤 KILL한다.</summary>
    public static string Stop(int pid)
    {
        // kill treats 0 and negative pids as process groups, so only positive pids are accepted.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pid);

        var value = pid.ToString(CultureInfo.InvariantCulture);
        // The cmdline check skips a pid that now belongs to another process. A pid that is already
        // gone also exits 0.
        return $"grep -q fc_sitl /proc/{value}/cmdline 2>/dev/null || exit 0\n" +
               $"kill -TERM {value} 2>/dev/null\n" +
               "i=0\n" +
               $"while kill -0 {value} 2>/dev/null && [ $i -lt 20 ]; do sleep 0.1; i=$((i+1)); done\n" +
               $"kill -KILL {value} 2>/dev/null\n" +
               "exit 0\n";
    }
}
