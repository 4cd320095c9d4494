using System.Security.Cryptography;
using FluentFTP;

namespace Torvizo.Core.Remote;

/// <summary>FTP o FTPS (TLS esplicito); il certificato FTPS è fissato come la chiave SFTP.</summary>
internal sealed class FtpStore : IRemoteStore
{
    private readonly AsyncFtpClient _c;
    private readonly string _base;

    public FtpStore(RemoteSpec spec, string password)
    {
        _base = spec.RemotePath;
        _c = new AsyncFtpClient(spec.Host.Trim(), spec.User, password, spec.Port > 0 ? spec.Port : 21);
        _c.Encoding = System.Text.Encoding.UTF8;
        _c.Config.EncryptionMode = spec.Protocol == RemoteProtocol.Ftps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        // Set by the certificate callback during Connect and read back by ConnectPinned, so a
        // refused certificate can still be reported with its fingerprint.
        string? seen = null;
        _c.ValidateCertificate += (_, e) =>
        {
            // The fingerprint is "SHA256:" plus the hex hash of the raw certificate, so one stored
            // value pins the server for both FTP and FTPS.
            seen = "SHA256:" + Convert.ToHexString(SHA256.HashData(e.Certificate.GetRawCertData()));
            e.Accept = RemoteStores.Trusted(spec, seen);
        };
        RemoteStores.ConnectPinned(spec, _c, () => RemoteStores.Wait(_c.Connect()), () => seen);
    }

    private string P(string path) => RemoteStores.Join(_base, path);

    public List<RemoteEntry> List(string path, CancellationToken ct)
    {
        var p = P(path);
        // The root (empty path) skips the existence check. Any other missing folder lists as
        // empty, as the interface requires.
        if (p.Length > 0 && !RemoteStores.Wait(_c.DirectoryExists(p, ct))) return [];
        return RemoteStores.Wait(_c.GetListing(p, ct)).Where(i => i.Name is not ("." or ".."))
            .Select(i => new RemoteEntry(i.Name, i.Type == FtpObjectType.Directory, i.Type == FtpObjectType.Directory ? 0 : i.Size))
            .ToList();
    }

    public void Upload(string localFile, string remotePath, CancellationToken ct)
    {
        // The true argument makes FluentFTP create missing remote folders, which the interface
        // promises. Only FtpStatus.Failed is an error; a skipped upload is not.
        var status = RemoteStores.Wait(_c.UploadFile(localFile, P(remotePath), FtpRemoteExists.Overwrite, true, token: ct));
        if (status == FtpStatus.Failed) throw new IOException($"Caricamento di {remotePath} non riuscito.");
    }

    public void Download(string remotePath, string localFile, CancellationToken ct) => RemoteStores.SaveTo(localFile, s =>
    {
        if (!RemoteStores.Wait(_c.DownloadStream(s, P(remotePath), token: ct)))
            throw new IOException($"Scaricamento di {remotePath} non riuscito.");
    });

    public void Delete(string remotePath, CancellationToken ct)
    {
        var p = P(remotePath);
        // The folder check comes first. A path that is neither a folder nor a file is a no-op.
        if (RemoteStores.Wait(_c.DirectoryExists(p, ct))) RemoteStores.Wait(_c.DeleteDirectory(p, ct));
        else if (RemoteStores.Wait(_c.FileExists(p, ct))) RemoteStores.Wait(_c.DeleteFile(p, ct));
    }

    public void MakeFolder(string remotePath, CancellationToken ct)
    {
        var p = P(remotePath);
        // An empty path is the root, which needs no creating.
        if (p.Length > 0) RemoteStores.Wait(_c.CreateDirectory(p, true, ct));
    }

    public void Dispose() => _c.Dispose();
}
