using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvizo.Core.Common.Json;

/// <summary>Rilegge un HashSet di stringhe mantenendo il confronto senza maiuscole/minuscole (come BackupJob.SourceKeys).</summary>
public sealed class IgnoreCaseSetConverter : JsonConverter<HashSet<string>>
{
    public override HashSet<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(JsonSerializer.Deserialize<List<string>>(ref reader, options) ?? [], StringComparer.OrdinalIgnoreCase);

    public override void Write(Utf8JsonWriter writer, HashSet<string> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.ToList(), options);
}
