using System.Diagnostics;

namespace Fenbetix.Services;

/// <summary>
/// 기동 시간 계측.
/// </summary>
/// <remarks>
/// 환경 변수 <c>FENBETIX_STARTUP_TRACE</c>에 파일 경로가 있을 때만 기록한다. 기본 실행은 이 클래스가 아무 일도 하지 않는다.
/// 기록은 프로세스 시작 시각을 기준으로 한 경과 시간(ms)이다.
/// 기록 실패가 기동을 막아서는 안 되므로 입출력 관련 예외를 삼킨다.
/// </remarks>
public static class StartupTrace
{
    /// <summary>기록 파일 경로(없으면 아무 동작도 하지 않는다).</summary>
    private static readonly string? Path = Environment.GetEnvironmentVariable("FENBETIX_STARTUP_TRACE");

    /// <summary>계측이 켜져 있는지.</summary>
    public static bool IsEnabled => !string.IsNullOrEmpty(Path);

    /// <summary>지점을 기록한다.</summary>
    /// <param name="name">지점 이름.</param>
    public static void Mark(string name)
    {
        // The path is read once, when the type initializes.
        if (string.IsNullOrEmpty(Path))
        {
            return;
        }
        try
        {
            // Both times are local, so the difference is the time elapsed since process start.
            double ms = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
            // Appends one line per mark, such as "352 Ready". Runs that share a path accumulate in
            // the same file.
            File.AppendAllText(Path, $"{ms:F0} {name}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            // 계측은 관측일 뿐 — 실패로 애플리케이션 실행을 막지 않는다.
        }
    }
}
