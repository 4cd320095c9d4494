namespace Torvizo.Core.Common;

public enum LogLevel { Debug, Info, Warning, Error }

public sealed record LogEntry(DateTime Time, LogLevel Level, string Message);

public static class Log
{
    private static readonly object Sync = new();
    private static string? _file;

    public static event Action<LogEntry>? Written;

    public static void SetFile(string path) { lock (Sync) _file = path; }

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
            if (_file is not null)
                try { File.AppendAllText(_file, Format(entry) + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Written?.Invoke(entry);
    }
}
