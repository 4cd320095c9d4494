using Torvizo.Core.Common;

namespace Torvizo.Core.Remote;

public sealed record RemoteEntry(string Name, bool IsFolder, long Size);

/// <summary>Percorsi con '/', relativi a RemoteSpec.RemotePath.</summary>
public interface IRemoteStore : IDisposable
{
    /// <summary>Una cartella che non esiste è vuota.</summary>
    List<RemoteEntry> List(string path, CancellationToken ct);
    /// <summary>Crea le cartelle che mancano.</summary>
    void Upload(string localFile, string remotePath, CancellationToken ct);
    void Download(string remotePath, string localFile, CancellationToken ct);
    /// <summary>Con tutto il contenuto; ciò che non esiste è ignorato.</summary>
    void Delete(string remotePath, CancellationToken ct);
    void MakeFolder(string remotePath, CancellationToken ct);
}

public static class RemoteStores
{
    public static IRemoteStore Create(RemoteSpec spec)
    {
        // Only S3 may leave Host empty, which means the default endpoint.
        if (spec.Protocol != RemoteProtocol.S3 && string.IsNullOrWhiteSpace(spec.Host))
            throw new ArgumentException("Indicare l'indirizzo del server.");
        var password = string.IsNullOrEmpty(spec.ProtectedPassword) ? "" : Secrets.Unprotect(spec.ProtectedPassword);
        return spec.Protocol switch
        {
            RemoteProtocol.Sftp => new SftpStore(spec, password),
            RemoteProtocol.Ftp or RemoteProtocol.Ftps => new FtpStore(spec, password),
            RemoteProtocol.S3 => new S3Store(spec, password),
            RemoteProtocol.WebDav => new WebDavStore(spec, password),
            _ => throw new ArgumentOutOfRangeException(nameof(spec), spec.Protocol, "Protocollo non gestito."),
        };
    }

    /// <summary>
    /// Empty segments and stray slashes are dropped. Join("/a/", "b//c") is "a/b/c", and Join("",
    /// "") is "".
    /// </summary>
    internal static string Join(params string[] parts) =>
        string.Join('/', parts.SelectMany(p => p.Split('/', StringSplitOptions.RemoveEmptyEntries)));

    /// <summary>
    /// Parent("a/b/c") is "a/b". "a" and "/a" both give "", the root.
    /// </summary>
    internal static string Parent(string path) => path.LastIndexOf('/') is var i and > 0 ? path[..i] : "";

    /// <summary>"a", "a/b", "a/b/c".</summary>
    internal static IEnumerable<string> Ancestry(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Each prefix of the path, shortest first, so parents are always created before children.
        for (var i = 1; i <= parts.Length; i++) yield return string.Join('/', parts[..i]);
    }

    /// <summary>Host come indirizzo (https:// se manca lo schema), con Port se indicata.</summary>
    internal static UriBuilder HostUrl(RemoteSpec spec)
    {
        // The port is overridden only when set. Otherwise the scheme's default applies.
        var url = new UriBuilder(spec.Host.Contains("://") ? spec.Host.Trim() : "https://" + spec.Host.Trim());
        if (spec.Port > 0) url.Port = spec.Port;
        return url;
    }

    /// <summary>Collega: l'impronta vista la prima volta resta sul lavoro, una diversa dopo è rifiutata.</summary>
    internal static void ConnectPinned(RemoteSpec spec, IDisposable client, Action connect, Func<string?> seen)
    {
        // A failure is turned into Refused only when a fingerprint was seen and differs from the
        // pin. Every other failure propagates unchanged.
        try { connect(); }
        catch (Exception) when (seen() is { } s && !Trusted(spec, s))
        {
            client.Dispose();
            throw Refused(spec, s);
        }
        // Only the first fingerprint is stored. The spec is changed in place, so the pin lasts
        // only if the caller saves the spec.
        spec.HostKeyFingerprint ??= seen();
    }

    /// <summary>
    /// With no pin, any key is accepted; this is how the first connection records it.
    /// </summary>
    internal static bool Trusted(RemoteSpec spec, string seen) => spec.HostKeyFingerprint is null || spec.HostKeyFingerprint == seen;

    internal static Exception Refused(RemoteSpec spec, string seen) => new InvalidOperationException(
        $"L'identità del server {spec.Host} è cambiata (attesa {spec.HostKeyFingerprint}, ricevuta {seen}): " +
        "collegamento rifiutato. Se il server è stato davvero sostituito, reinserire la destinazione nel lavoro.");

    internal static void SaveTo(string localFile, Action<Stream> write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFile))!);
        // Writing to ".part" and then moving means a failed or cancelled download never leaves a
        // partial file under the final name. After a successful move, the finally block finds
        // nothing to delete.
        var part = localFile + ".part";
        try
        {
            using (var f = File.Create(part)) write(f);
            File.Move(part, localFile, true);
        }
        finally { File.Delete(part); }
    }

    /// <summary>
    /// This blocks on async calls. GetResult rethrows the original exception, not an
    /// AggregateException.
    /// </summary>
    internal static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();
    internal static void Wait(Task task) => task.GetAwaiter().GetResult();
}
