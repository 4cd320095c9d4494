using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvizo.Core.Common;

/// <summary>File JSON di configurazione e di stato, sempre riscritti per intero.</summary>
public static class JsonFile
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(), new Json.IgnoreCaseSetConverter() },
    };

    /// <summary>Il contenuto del file, o fallback() se manca o non si legge.</summary>
    public static T Read<T>(string path, Func<T> fallback)
    {
        try
        {
            if (!File.Exists(path)) return fallback();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? fallback();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Log.Warn($"File non leggibile {path}: {e.Message}");
            return fallback();
        }
    }

    /// <summary>Scrive in un file temporaneo accanto e poi lo sostituisce, così un'interruzione non lascia un file a metà.</summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        File.Move(tmp, path, overwrite: true);
    }
}
