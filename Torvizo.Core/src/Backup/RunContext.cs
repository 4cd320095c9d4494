using Torvizo.Core.Common;

namespace Torvizo.Core.Backup;

/// <summary>Il registro di un'esecuzione: righe nel file dell'esecuzione, avvisi contati.</summary>
public sealed class RunLog
{
    private readonly object _sync = new();
    private readonly StreamWriter? _writer;

    public RunLog(string? file)
    {
        File = file;
        if (file is not null) _writer = new StreamWriter(file, append: true) { AutoFlush = true };
    }

    public string? File { get; }
    public int Warnings { get; private set; }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) { lock (_sync) Warnings++; Write("AVVISO", message); }

    private void Write(string tag, string message)
    {
        lock (_sync) _writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{tag}] {message}");
    }

    public void Close() { lock (_sync) _writer?.Dispose(); }
}

/// <summary>Ciò che una modalità di backup riceve dal motore per un'esecuzione.</summary>
public sealed class RunContext
{
    public required BackupJob Job { get; init; }
    /// <summary>&lt;RootPath&gt;/&lt;DestinationFolderName&gt;, già creata.</summary>
    public required string JobFolder { get; init; }
    /// <summary>Lo stamp del punto di ripristino che questa esecuzione crea.</summary>
    public required string Stamp { get; init; }
    public required RunLog Log { get; init; }
    public required IProgress<BackupProgress> Progress { get; init; }
    public CancellationToken Ct { get; init; }
    /// <summary>La password in chiaro dei backup cifrati (da Secrets), altrimenti null.</summary>
    public string? Password { get; init; }
    /// <summary>Da percorso della sorgente a percorso da cui leggerla (copia shadow); null = i file stessi.</summary>
    public Func<string, string>? ReadRoot { get; init; }
}
