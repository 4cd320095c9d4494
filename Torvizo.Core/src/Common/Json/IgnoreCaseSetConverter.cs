using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvizo.Core.Common.Json;

/// <summary>Keeps the case-insensitive comparer of BackupJob.SourceKeys.</summary>
public sealed class IgnoreCaseSetConverter : JsonConverter<HashSet<string>>
{
    public override HashSet<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(JsonSerializer.Deserialize<List<string>>(ref reader, options) ?? [], StringComparer.OrdinalIgnoreCase);

    public override void Write(Utf8JsonWriter writer, HashSet<string> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.ToList(), options);
}
