using System;
using System.Text;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// POSIX 셸용 인용 — 사용자 입력(폴더 이름·ref·환경 변수)이 실행 명령에
/// 끼어들 때 공통으로 쓴다.
/// </summary>
public static class ShellQuote
{
    /// <summary>홑따옴표로 감싼다 — 안쪽 홑따옴표는 '\'' 로 빠져나온다.</summary>
    public static string Quote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // NUL 글자는 명령줄·환경 변수로 건너가지 못한다 — 막는다.
        if (value.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("NUL 글자는 셸 인자에 넣을 수 없습니다.", nameof(value));
        }

        var builder = new StringBuilder(value.Length + 2);
        builder.Append('\'');
        foreach (var character in value)
        {
            if (character == '\'')
            {
                // This closes the quote, adds an escaped quote and reopens, so it's becomes
                // 'it'\''s'.
                builder.Append("'\\''");
            }
            else
            {
                builder.Append(character);
            }
        }

        builder.Append('\'');
        return builder.ToString();
    }

    /// <summary>
    /// 경로 전용 — 앞머리의 틸드(<c>~</c>, <c>~/x</c>)는 <c>"$HOME"</c>으로
    /// 바꿔 셸이 풀게 하고, 나머지는 인용한다.
    /// </summary>
    public static string QuotePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Only a bare leading tilde is expanded. "~user" and a tilde anywhere else stay literal
        // inside quotes.
        if (path == "~")
        {
            return "\"$HOME\"";
        }

        if (path.StartsWith("~/", StringComparison.Ordinal))
        {
            var rest = path[2..];
            // Only $HOME is left for the shell to expand; the rest stays quoted. For example, "~/a
            // b" gives "$HOME"/'a b', and "~/" gives "$HOME"/.
            return rest.Length == 0 ? "\"$HOME\"/" : "\"$HOME\"/" + Quote(rest);
        }

        return Quote(path);
    }
}
