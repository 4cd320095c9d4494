namespace Torvizo.Core.Common;

public enum LogLevel { Debug, Info, Warning, Error }

public sealed record LogEntry(DateTime Time, LogLevel Level, string Message);

/// <summary>
/// Registro dell'applicazione: ogni voce va nel file indicato da AppPaths (tutti i livelli, Debug
/// compreso) e a chi ascolta Written, da qualunque thread sia stata scritta.
/// </summary>
public static class Log
{
    private static readonly object Sync = new();
    private static string? _file;

    public static event Action<LogEntry>? Written;

    /// <summary>Da qui in poi le voci vanno in questo file (lo imposta AppPaths).</summary>
    public static void SetFile(string path) { lock (Sync) _file = path; }

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warning, message);
    public static void Error(string message, Exception? ex = null) =>
        Write(LogLevel.Error, ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

    public static string Format(LogEntry e) => $"{e.Time:yyyy-MM-dd HH:mm:ss} [{Tag(e.Level)}] {e.Message}";

    private static string Tag(LogLevel l) => l switch
    {
        LogLevel.Debug => "DEBUG", LogLevel.Info => "INFO", LogLevel.Warning => "AVVISO", _ => "ERRORE"
    };

    private static void Write(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);
        lock (Sync)
        {
            // Un file non scrivibile non deve mai fermare chi registra.
            if (_file is not null)
                try { File.AppendAllText(_file, Format(entry) + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Written?.Invoke(entry);
    }
}
