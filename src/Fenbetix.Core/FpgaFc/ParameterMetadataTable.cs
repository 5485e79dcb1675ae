using System.Text.Json;
using System.Text.Json.Serialization;
using Fenbetix.Abstractions.Parameters;

namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 파라미터 설명표 — Core에 포함된 JSON(<see cref="ResourceName"/>)에서 읽는다. FC 목록 순서(인덱스)대로 둔다.
/// </summary>
/// <remarks>
/// 표의 <c>min</c>/<c>max</c>는 권장 범위다(<see cref="ParameterDetails"/>). FC는 그 밖의 값을 거부하지 않으므로
/// <see cref="ParameterDescriptor.Minimum"/>/<see cref="ParameterDescriptor.Maximum"/>(쓰기를 막는 보드 한계)에는 넣지 않는다.
/// </remarks>
public sealed class ParameterMetadataTable
{
    /// <summary>Core 어셈블리에 포함된 설명표의 리소스 이름.</summary>
    public const string ResourceName = "Fenbetix.Core.FpgaFc.ParameterMetadata.json";

    /// <summary>
    /// After construction every entry has a non-null Index. Describe() relies on this when it uses
    /// Index!.Value.
    /// </summary>
    private readonly IReadOnlyList<ParameterMetadata> _entries;
    private readonly Dictionary<string, ParameterMetadata> _byName = new(StringComparer.OrdinalIgnoreCase);

    private ParameterMetadataTable(MetadataFile file)
    {
        // Entries without an index take their position in the file. A declared index that equals
        // another entry's position produces a duplicate, which the check below rejects.
        _entries = file.Parameters
            .Select((meta, position) => meta with { Index = meta.Index ?? position })
            .OrderBy(meta => meta.Index)
            .ToArray();
        foreach (ParameterMetadata meta in _entries)
        {
            // Names are compared ignoring case, so "ABC" and "abc" count as the same parameter and
            // throw.
            if (!_byName.TryAdd(meta.Name, meta))
                throw new InvalidDataException($"파라미터 설명표에 '{meta.Name}'이 두 번 있습니다.");
        }

        // This runs after implicit indices are filled in, so it catches clashes between declared
        // and positional indices.
        if (_entries.Select(meta => meta.Index).Distinct().Count() != _entries.Count)
            throw new InvalidDataException("파라미터 설명표의 인덱스가 겹칩니다.");

        // The declared hash is only stored here; it is never compared with ComputeTableHash().
        DeclaredHash = file.TableHash;
        Firmware = string.IsNullOrWhiteSpace(file.Firmware) ? null : file.Firmware.Trim();
        // One entry with any detail field is enough to make this true.
        HasDetails = _entries.Any(meta => meta.Title is not null || meta.Summary is not null
            || meta.LongDescription is not null || meta.Values is not null || meta.Bitmask is not null);
    }

    /// <summary>항목이 제목·요약·선택지 같은 상세를 지니는지.</summary>
    public bool HasDetails { get; }

    /// <summary>설명표가 기준으로 삼은 파라미터 표 해시. 적혀 있지 않으면 null.</summary>
    public uint? DeclaredHash { get; }

    /// <summary>설명표가 기준으로 삼은 펌웨어 표시. 적혀 있지 않으면 null.</summary>
    public string? Firmware { get; }

    /// <summary>Core에 포함된 설명표를 읽는다.</summary>
    public static ParameterMetadataTable LoadEmbedded()
    {
        using Stream stream = typeof(ParameterMetadataTable).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"포함 리소스 '{ResourceName}'이 없습니다.");
        // A JSON document that is just null deserializes to null and is rejected here. Malformed
        // JSON throws from the serializer itself.
        MetadataFile file = JsonSerializer.Deserialize<MetadataFile>(stream)
            ?? throw new InvalidDataException("파라미터 설명표가 비어 있습니다.");
        return new ParameterMetadataTable(file);
    }

    /// <summary>알려진 파라미터 전부, 인덱스 순서. 기본값이 채워져 있다.</summary>
    public IEnumerable<ParameterDescriptor> Describe() =>
        _entries.Select(meta => Describe(meta.Name, meta.Index!.Value));

    /// <summary>
    /// 이름 하나의 정의. 표에 없는 이름도 돌려준다(단위·기본값 없이). 형식은 Single — 선로에서 온 형식은 부르는 쪽이 바꾼다.
    /// </summary>
    public ParameterDescriptor Describe(string name, int index)
    {
        _byName.TryGetValue(name, out ParameterMetadata? meta);
        // An unknown name can still be read-only through the never-written list.
        bool isReadOnly = meta?.IsReadOnly == true || meta?.ReadOnlyV2 == true || ReadOnlyParameters.IsNeverWritten(name);
        return new ParameterDescriptor(index, name, ParameterValueType.Single, null, null,
            meta?.Default, meta?.Unit, meta?.Group, isReadOnly);
    }

    /// <summary>표에 보여 줄 짧은 설명. 모르면 빈 글.</summary>
    public string DescriptionOf(string name) =>
        _byName.TryGetValue(name, out ParameterMetadata? meta)
            ? meta.Description ?? meta.Summary ?? meta.Title ?? string.Empty
            : string.Empty;

    /// <summary>상세 화면용 묶음. 표에 없는 이름이면 null.</summary>
    public ParameterDetails? DetailsOf(string name) =>
        _byName.TryGetValue(name, out ParameterMetadata? meta) ? ParameterDetails.From(meta, meta.Group) : null;

    /// <summary>표의 이름들(인덱스 순서)로 계산한 파라미터 표 해시.</summary>
    public uint ComputeTableHash() => KnownParameterTables.ComputeHash(_entries.Select(meta => meta.Name));

    private sealed record MetadataFile
    {
        [JsonPropertyName("firmware")]
        public string? Firmware { get; init; }
        [JsonPropertyName("table_hash")]
        public uint? TableHash { get; init; }
        [JsonPropertyName("parameters")]
        public IReadOnlyList<ParameterMetadata> Parameters { get; init; } = [];
    }
}
