namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 펌웨어가 이름을 바꾼 파라미터의 옛 이름과 새 이름. 백업 파일이나 옛 펌웨어는 옛 이름을 지니므로
/// 같은 파라미터를 두 이름 어느 쪽으로도 찾을 수 있게 한다.
/// </summary>
public static class ParameterNameAliases
{
    /// <summary>옛 이름 → 새 이름.</summary>
    static readonly Dictionary<string, string> OldToNew = new(StringComparer.OrdinalIgnoreCase)
    {
        // 브러시 모터 PWM 주파수 — FW 0.5.0부터 MOT_BRUSH_HZ.
        ["MOT_PWM_FREQ"] = "MOT_BRUSH_HZ",
    };

    /// <summary>
    /// The reverse map is built at type initialization. Two old names sharing one new name would
    /// make ToDictionary throw there.
    /// </summary>
    static readonly Dictionary<string, string> NewToOld =
        OldToNew.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>이름과 그 별칭 — 이름이 먼저 온다.</summary>
    public static IEnumerable<string> Candidates(string name)
    {
        // The given name comes first, so an exact match wins over its alias.
        yield return name;
        // Each name has at most one alternate.
        if (AlternateOf(name) is { } alternate)
            yield return alternate;
    }

    /// <summary>같은 파라미터의 다른 이름(옛 이름이면 새 이름, 새 이름이면 옛 이름). 없으면 null.</summary>
    public static string? AlternateOf(string name) =>
        OldToNew.TryGetValue(name, out var newName) ? newName
            : NewToOld.TryGetValue(name, out var oldName) ? oldName
                : null;

    /// <summary>후보 가운데 <paramref name="exists"/>가 받는 첫 이름. 없으면 null.</summary>
    public static string? Resolve(string name, Func<string, bool> exists) =>
        Candidates(name).FirstOrDefault(exists);

    /// <summary>옛 이름이면 새 이름으로, 아니면 그대로.</summary>
    public static string ToNewName(string name) =>
        OldToNew.TryGetValue(name, out var newName) ? newName : name;
}
