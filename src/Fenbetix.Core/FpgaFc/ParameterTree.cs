namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 단장(CLI)이 돌려 주는 평평한 이름 목록(`GX_CMD_UP`)을 `_`로 묶은 나무
/// (`GX` ▸ `CMD` ▸ `UP`).
///
/// 이름 목록에서 `_` 앞마디가 같은 것을 모아 가지로 만들고, 홀로 남은 이름은 잎으로 둔다. 같은 층의 마디는 대소문자를 가리지 않고
/// 이름순으로 놓는다.
/// </summary>
public static class ParameterTree
{
    /// <summary>단장(CLI) `list` 응답의 이름 목록을 나무로 만든다.</summary>
    public static IReadOnlyList<ParameterTreeNode> Build(IEnumerable<string> parameterNames) =>
        BuildLevel(parameterNames.Distinct(StringComparer.OrdinalIgnoreCase)
                                 .Select(n => (FullName: n, Remaining: n)).ToList(),
                   parentPath: "");

    // 남은 이름 뭉치에서 `_` 앞마디가 같은 것끼리 묶는다. 묶음에 이름이 하나면 잎으로, 여럿이면 가지로 만들고, 가지 안에서 남은 이름이
    // 앞마디 하나뿐인 것(GX처럼)은 앞마디 이름의 잎으로 둔다.
    private static List<ParameterTreeNode> BuildLevel(
        List<(string FullName, string Remaining)> items, string parentPath)
    {
        var nodes = new List<ParameterTreeNode>();
        // Grouping and order ignore case, so GX_A and gx_B share one branch named by the group's
        // key.
        foreach (var group in items.GroupBy(i => Head(i.Remaining), StringComparer.OrdinalIgnoreCase)
                                   .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var childItems = group.ToList();
            // A lone name becomes a leaf holding its whole remainder, underscores included (e.g.
            // CMD_UP), rather than a chain of one-child branches.
            if (childItems.Count == 1)
            {
                var (name, rest) = childItems[0];
                nodes.Add(new ParameterTreeNode(Name: rest, Path: name, IsParameter: true,
                    Children: Array.Empty<ParameterTreeNode>(), ParameterNames: new[] { name }));
                continue;
            }
            var head = group.Key;
            var path = parentPath.Length == 0 ? head : parentPath + "_" + head;
            var children = new List<ParameterTreeNode>();
            var deeper = new List<(string FullName, string Remaining)>();
            foreach (var (name, rest) in childItems)
            {
                // A name that ends at this head, such as GX beside GX_CMD_UP, becomes a leaf next
                // to the deeper nodes.
                if (rest.Length == head.Length)
                    children.Add(new ParameterTreeNode(Name: head, Path: name, IsParameter: true,
                        Children: Array.Empty<ParameterTreeNode>(), ParameterNames: new[] { name }));
                else
                    deeper.Add((name, rest[(head.Length + 1)..]));  // 앞마디와 `_`를 건넌 뒤의 이름
            }
            children.AddRange(BuildLevel(deeper, path));
            // Re-sorted because head leaves were added before the nodes from the recursive call.
            children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // A branch lists every parameter beneath it, in child order.
            nodes.Add(new ParameterTreeNode(Name: head, Path: path, IsParameter: false,
                Children: children,
                ParameterNames: children.SelectMany(c => c.ParameterNames).ToList()));
        }
        return nodes;
    }

    private static string Head(string rest)
    {
        var i = rest.IndexOf('_');
        return i >= 0 ? rest[..i] : rest;
    }
}
