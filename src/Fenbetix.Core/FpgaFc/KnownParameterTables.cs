namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 알려진 파라미터 표들. 파라미터 이름 목록에서 FNV 해시를 <b>바로 계산</b>해 표를 찾는다. 해시가
/// 맞지 않는 기체는 [KnownParameterTables.Find]가 null을 돌려준다.
/// </summary>
public static class KnownParameterTables
{
    /// <summary>알려진 값 중 가장 많은 표 — 목록은 커지기만 하므로 끝에서 잡는다.</summary>
    public static KnownParameterTable Latest
    {
        get
        {
            // Relies on All staying in ascending order of parameter count. A table added out of
            // order would not become Latest.
            return All[^1];
        }
    }

    /// <summary>
    /// This is a linear scan where the first table with an equal hash wins. An unknown hash gives
    /// null.
    /// </summary>
    public static KnownParameterTable? Find(uint hash)
    {
        foreach (var t in All)
        {
            if (t.Hash == hash)
                return t;
        }

        return null;
    }

    /// <summary>파라미터 이름 목록에서 계산한 해시로 표를 찾는다.</summary>
    public static KnownParameterTable? Identify(IEnumerable<string> namesInIndexOrder)
    {
        // The names are materialized once so that a one-shot sequence can be both hashed and
        // counted.
        var names = namesInIndexOrder as IReadOnlyCollection<string> ?? namesInIndexOrder.ToArray();
        var table = Find(ComputeHash(names));
        // A matching hash is not enough. The name count must also equal the table's Count, so a
        // colliding list of a different length still yields null.
        return table is not null && table.Count == names.Count ? table : null;
    }

    /// <summary>
    /// 이름의 <b>NUL 포함 16바이트</b>를 FNV-1a(32비트)에 넣는다.
    /// </summary>
    public static uint ComputeHash(IEnumerable<string> namesInIndexOrder)
    {
        const uint OffsetBasis = 2166136261;
        const uint Prime = 16777619;
        uint h = OffsetBasis;
        Span<byte> nameBytes = stackalloc byte[16];
        foreach (var name in namesInIndexOrder)
        {
            // Every name is zero-padded to 16 bytes. Without the clear, the tail of a longer
            // previous name would leak into the hash; for example, "AB" must hash as 'A', 'B' and
            // fourteen zeros.
            nameBytes.Clear();
            // A name of exactly 16 bytes fits with no NUL byte. Anything longer throws instead of
            // being truncated.
            if (System.Text.Encoding.ASCII.GetByteCount(name) > nameBytes.Length)
                throw new System.IO.InvalidDataException($"파라미터 이름 '{name}'이 16바이트를 넘습니다.");
            System.Text.Encoding.ASCII.GetBytes(name.AsSpan(), nameBytes);
            foreach (var b in nameBytes)
            {
                h ^= b;
                h *= Prime;
            }
        }

        return h;
    }

    /// <summary>
    /// 실제로 나온 펌웨어에서 떠 온 표, 갯수 순.
    /// </summary>
    public static IReadOnlyList<KnownParameterTable> All { get; } =
    [
        new(1620341309, 121, "2026-09-19 표", "2026-09-19"),
        new(1551091393, 129, "624a71c", "2026-10-03"),
        new(634214077, 158, "ef909ca", "2026-10-06"),
        new(1837386314, 166, "7686eca", "2026-10-16"),
        new(2485251001, 167, "873323c", "2026-10-16"),
        new(2770532590, 172, "0a04075", "2026-10-20"),
        new(2140532900, 182, "03be4b2", "2026-10-26"),
    ];
}
