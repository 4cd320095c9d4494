using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvizo.Core.Common;

public static class JsonFile
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(), new Json.IgnoreCaseSetConverter() },
    };

    public static T Read<T>(string path, Func<T> fallback)
    {
        try
        {
            if (!File.Exists(path)) return fallback();
            // A JSON null also falls back.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? fallback();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Log.Warn($"File non leggibile {path}: {e.Message}");
            return fallback();
        }
    }

    /// <summary>Via a temporary file, so an interruption leaves no half file.</summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        // Overwrites the target. A leftover .tmp from an interrupted write is replaced by the next
        // write.
        File.Move(tmp, path, overwrite: true);
    }
}
