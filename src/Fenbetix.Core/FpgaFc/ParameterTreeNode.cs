namespace Fenbetix.Core.FpgaFc;

/// <summary>파라미터 이름의 나무 가지/잎 — 이름의 `_`로 묶은 것이다.</summary>
/// <param name="Name">나무에 그리는 이름 — 묶인 가지는 `_` 앞마디, 묶이지 않은 잎은 남은 이름 전체.</param>
/// <param name="Path">잎에서는 지원단에 쓰는 정식 이름, 가지에서는 윗마디부터 `_`로 이은 앞마디까지.</param>
/// <param name="IsParameter">true이면 잎(파라미터), false이면 가지(묶음).</param>
/// <param name="Children">아래의 가지·잎 — 잎이면 빈 묶음.</param>
/// <param name="ParameterNames">거느린 파라미터 이름 전체 — 가지이면 아래 잎들을 모았다.</param>
public sealed record ParameterTreeNode(string Name, string Path, bool IsParameter,
                                       IReadOnlyList<ParameterTreeNode> Children,
                                       IReadOnlyList<string> ParameterNames);
