using System.Globalization;
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

/// <summary>매개변수 파일 한 파일에 지적된 한 줄 — 무엇이 어긋났는가.</summary>
/// <remarks>
/// <para>줄을 하나라도 못 읽으면 그 매개변수는 조용히 빠지지 않고 여기에 적힌다.
/// 파일에 없는 매개변수는 <b>건드리지 않는다</b>.</para>
/// </remarks>
public sealed record ParameterFileError(int Line, string Text, string Reason);

/// <summary>매개변수 파일을 읽은 결과.</summary>
public sealed record ParsedParameterFile(
    IReadOnlyList<ParameterFileEntry> Entries,
    IReadOnlyList<ParameterFileError> Errors);

/// <summary>바뀐 한 가지 — 현재 값과 되돌리려는 값.</summary>
public sealed record ParameterChange(string Name, double Current, double Restored);

/// <summary>
/// 매개변수 복원의 계획 — 무엇을 바꾸고, 무엇을 그대로 두는가.
/// </summary>
/// <remarks>
/// <para>항목이 셋으로 갈린다 — <see cref="Changes"/>(바뀌는 것),
/// <see cref="OnlyInFile"/>(파일에만 있는 것 — 건드리지 않는다),
/// <see cref="NotInFile"/>(FC에만 있는 것 — 이 파일로는 못 되돌린다).</para>
/// </remarks>
public sealed record ParameterRestorePlan(
    IReadOnlyList<ParameterChange> Changes,
    int UnchangedCount,
    IReadOnlyList<string> OnlyInFile,
    IReadOnlyList<string> NotInFile,
    /// <summary>FC 펌웨어가 읽기 전용으로 분류하는 것 — 쓰지 않고 따로 보여 준다.</summary>
    IReadOnlyList<string> SkippedReadOnly)
{
    /// <summary>별칭으로 이름을 맞춘 항목 — 파일의 이름과 FC의 이름.</summary>
    public IReadOnlyList<(string FileName, string FcName)> MatchedByAlias { get; init; }
        = Array.Empty<(string, string)>();
}

/// <summary>
/// QGC/Mission Planner가 저장한 <c>.params</c>(<c>이름 값</c> 줄)를 읽고
/// 풀어 두는 일.
/// </summary>
/// <remarks>
/// <para>한 줄은 <c>이름,값</c> 또는 빈칸으로 나눈 <c>이름 값</c>이다.
/// 파일의 이름이 FC에 없으면 알려진 별칭으로 FC의 이름에 맞춘다.</para>
/// </remarks>
public static class ParameterRestore
{
    /// <summary>
    /// 파일 텍스트를 풀어 해석한다 — 형식·이름·값을 줄별로 확인한다.
    /// </summary>
    public static ParsedParameterFile Parse(string text)
    {
        // Names are matched ignoring case, so "ATC_P" and "atc_p" on two lines count as the same
        // parameter.
        Dictionary<string, ParameterFileEntry> byName = new(StringComparer.OrdinalIgnoreCase);
        List<string> order = new();
        List<ParameterFileError> errors = new();

        // Blank and comment lines are counted too, so error line numbers match the line numbers a
        // text editor shows.
        int lineNo = 0;
        foreach (string raw in SplitLines(text))
        {
            lineNo++;
            string line = raw;

            // 줄 첫 머리의 BOM — QGC는 UTF-8 BOM을 붙인다. 그대로 두면 첫
            // 매개변수 이름의 첫 글자가 되어 못 찾는 매개변수로 조용히 사라진다.
            if (lineNo == 1 && line.Length > 0 && line[0] == '\uFEFF')
                line = line[1..];

            // Everything after '#' is dropped, including a '#' that comes after a value.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];  // 주석
            line = line.Trim();
            if (line.Length == 0) continue;

            // 쉼표와 빈칸 모두 구분 기호로 받는다 — QGC는 빈칸, Mission Planner·
            // ArduPilot Wiki는 쉼표를 쓴다. 둘 다 "이름,값" 형식이다.
            string[] parts = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            // Lines such as "NAME" or "NAME 1 2" are reported, not guessed at.
            if (parts.Length != 2)
            {
                errors.Add(new ParameterFileError(lineNo, line, "\"이름,값\" 형식이 아닙니다."));
                continue;
            }

            string name = parts[0];
            // MAVLink param_id 는 16바이트 — 그보다 긴 이름은 조용히 잘려 다른
            // 매개변수가 된다. 복원이 잘못된 곳에 값을 쓰지 않도록 여기서 막는다.
            if (name.Length > MavlinkPayloads.ParamSet.IdLength)
            {
                errors.Add(new ParameterFileError(lineNo, line, "이름이 16자를 넘습니다(MAVLink 한도)."));
                continue;
            }
            // NaN and infinities are rejected because a restore would write them to the FC as they
            // are.
            if (!double.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double value)
                || double.IsNaN(value) || double.IsInfinity(value))
            {
                errors.Add(new ParameterFileError(lineNo, line, "값을 숫자로 읽을 수 없습니다."));
                continue;
            }

            // 같은 이름이 두 줄 — 마지막 것을 따른다.
            if (!byName.ContainsKey(name)) order.Add(name);
            // The entry keeps the spelling and line of the last occurrence. Its place in the order
            // stays where the name first appeared.
            byName[name] = new ParameterFileEntry(name, value, lineNo);
        }

        // Entries come out in first-appearance order with one entry per name.
        List<ParameterFileEntry> entries = new();
        entries.AddRange(order.Select(n => byName[n]));
        return new ParsedParameterFile(entries.AsReadOnly(), errors);
    }

    /// <summary>
    /// 현재 값과 파일을 대조해 복원 계획을 만든다.
    /// </summary>
    public static ParameterRestorePlan Plan(
        IReadOnlyCollection<(string Name, double Value)> current,
        IReadOnlyList<ParameterFileEntry> file,
        Func<string, bool>? isReadOnly = null)
    {
        // 읽기 전용 판정이 주어지지 않으면 펌웨어의 읽기 전용 목록을 쓴다.
        isReadOnly ??= ReadOnlyParameters.IsNeverWritten;

        // Compared ignoring case, the same way Parse merges names.
        HashSet<string> currentNames = current.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 이름 맞추기 — 파일이 받아들일 수 있는 이름으로 바꾼다. 값에 손대지 않는다.
        IReadOnlyList<ParameterFileEntry> aligned = AlignNames(file, currentNames);

        // 이름이 옮겨진 것 — 쓰기가 계획에 없어서 조용히 빠지던 것이 보이게 한다.
        (string FileName, string FcName)[] aliased = file
            .Zip(aligned)
            .Where(p => !string.Equals(p.First.Name, p.Second.Name, StringComparison.Ordinal))
            .Select(p => (p.First.Name, p.Second.Name)).ToArray();

        // From here on, file names are the aligned ones, so OnlyInFile leaves out aliased entries.
        file = aligned;

        // The file must not repeat a name (ignoring case), or ToDictionary throws. Parse output
        // already meets this.
        Dictionary<string, ParameterFileEntry> map = file.ToDictionary(
            e => e.Name, StringComparer.OrdinalIgnoreCase);

        List<ParameterChange> changes = new();
        List<string> skippedReadOnly = new();
        int unchanged = 0;
        List<string> notInFile = new();

        // Walking the FC list makes Changes and NotInFile follow FC order.
        foreach ((string name, double value) in current)
        {
            if (!map.TryGetValue(name, out ParameterFileEntry? from))
            {
                notInFile.Add(name);
                continue;
            }
            // 저장된 정밀도(float32)로 비교한다 — 파일에 적히는 자릿수는
            // 펌웨어가 매개변수를 세는 float32에서 나온다.
            if ((float)from.Value == (float)value) { unchanged++; continue; }
            // 읽기 전용은 바뀌지 않는다 — FC 펌웨어가 받아들일 리 없는 쓰기를
            // 만들지 않는다.
            if (isReadOnly(name)) { skippedReadOnly.Add(name); continue; }
            // Current is the FC value and Restored is the file value.
            changes.Add(new ParameterChange(name, value, from.Value));
        }

        string[] onlyInFile = file.Where(e => !currentNames.Contains(e.Name)).Select(e => e.Name).ToArray();

        return new ParameterRestorePlan(changes, unchanged, onlyInFile, notInFile, skippedReadOnly)
        {
            MatchedByAlias = aliased,
        };
    }

    /// <summary>
    /// 별칭으로 달라진 이름을 이 FC가 받는 이름으로 맞춘다.
    /// </summary>
    /// <param name="fcNames">FC에 실제로 있는 매개변수 이름들.</param>
    /// <returns>이름을 맞춘 항목들.</returns>
    public static IReadOnlyList<ParameterFileEntry> AlignNames(
        IReadOnlyList<ParameterFileEntry> file,
        IReadOnlySet<string> fcNames)
    {
        // All file names are reserved first, so a rename never lands on a name the file already
        // sets. Two entries then never share a name.
        HashSet<string> taken = new(file.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
        // Same length and index as the input, as Plan's Zip requires.
        ParameterFileEntry[] result = new ParameterFileEntry[file.Count];

        for (int i = 0; i < file.Count; i++)
        {
            ParameterFileEntry e = file[i];
            // Names the FC already knows are never renamed, even if they have an alias.
            if (!fcNames.Contains(e.Name))
            {
                // A rename happens only when the alias exists on the FC and is unused. Otherwise
                // the entry stays as it is and shows up under OnlyInFile.
                string? alt = ParameterNameAliases.AlternateOf(e.Name);
                // 옮겨 갈 곳이 있을 때만 옮긴다 — 파일에 이미 있는 이름은 쓰지 않는다.
                if (alt != null && fcNames.Contains(alt) && !taken.Contains(alt))
                {
                    result[i] = e with { Name = alt };
                    continue;
                }
            }
            result[i] = e;
        }
        return result;
    }

    /// <summary>
    /// 파일의 모든 줄 — <c>\n</c>·<c>\r\n</c>·<c>\r</c>가 섞여 있어도 받는다.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        int start = 0;
        // For example, "a\r\nb\rc\n" gives "a", "b", "c". A "\r\n" pair counts as one break, so
        // line numbers are not doubled.
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is '\r' or '\n')
            {
                yield return text[start..i];
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
        }
        // A trailing break adds no empty last line, and empty text gives no lines at all.
        if (start < text.Length) yield return text[start..];
    }

    private static readonly char[] Separators = { ',', ' ', '\t' };
}
