/*
 * Maps one JSON metadata entry onto this record through System.Text.Json property names. Every
 * member except Name is nullable, so a key absent from the entry leaves its property null rather
 * than zero or false. Name is required, so deserializing an entry without "name" fails.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenbetix.Core.FpgaFc;

/// <summary>파라미터 한 개의 메타데이터 — JSON 항목 하나에 대응한다.</summary>
public sealed record ParameterMetadata
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }
    [JsonPropertyName("index")]
    public int? Index { get; init; }
    /// <summary>
    /// Null means the entry gave no default, which stays distinct from an explicit 0.
    /// </summary>
    [JsonPropertyName("default")]
    public double? Default { get; init; }
    [JsonPropertyName("min")]
    public double? Minimum { get; init; }
    [JsonPropertyName("max")]
    public double? Maximum { get; init; }
    [JsonPropertyName("increment")]
    public double? Increment { get; init; }
    [JsonPropertyName("title")]
    public string? Title { get; init; }
    [JsonPropertyName("summary")]
    public string? Summary { get; init; }
    [JsonPropertyName("description")]
    public string? LongDescription { get; init; }
    /// <summary>
    /// Keys are strings because JSON object keys are always strings, even when they hold numbers.
    /// </summary>
    [JsonPropertyName("values")]
    public IReadOnlyDictionary<string, string>? Values { get; init; }
    [JsonPropertyName("bitmask")]
    public IReadOnlyDictionary<string, string>? Bitmask { get; init; }
    [JsonPropertyName("flight_tunable")]
    public bool? FlightTunable { get; init; }
    [JsonPropertyName("calibration_only")]
    public bool? CalibrationOnly { get; init; }
    /// <summary>
    /// "read_only" and "readonly" are separate keys, read into two independent properties that this
    /// record never merges.
    /// </summary>
    [JsonPropertyName("read_only")]
    public bool? ReadOnlyV2 { get; init; }
    [JsonPropertyName("reboot_required")]
    public bool? RebootRequired { get; init; }
    [JsonPropertyName("applies")]
    public string? Applies { get; init; }
    [JsonPropertyName("ardupilot_compat")]
    public string? ArdupilotCompat { get; init; }
    [JsonPropertyName("see_also")]
    public IReadOnlyList<string>? SeeAlso { get; init; }
    [JsonPropertyName("note")]
    public string? Note { get; init; }
    [JsonPropertyName("unit")]
    public string? Unit { get; init; }
    [JsonPropertyName("group")]
    public string? Group { get; init; }
    [JsonPropertyName("display")]
    public string? Display { get; init; }
    [JsonPropertyName("readonly")]
    public bool? IsReadOnly { get; init; }
    /// <summary>
    /// "desc" is read separately from "description", which goes into LongDescription.
    /// </summary>
    [JsonPropertyName("desc")]
    public string? Description { get; init; }
}
