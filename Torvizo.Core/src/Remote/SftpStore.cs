using Renci.SshNet;

namespace Torvizo.Core.Remote;

internal sealed class SftpStore : IRemoteStore
{
    private readonly SftpClient _c;
    private readonly string _base;

    public SftpStore(RemoteSpec spec, string password)
    {
        _base = spec.RemotePath;
        _c = new SftpClient(spec.Host.Trim(), spec.Port > 0 ? spec.Port : 22, spec.User, password);
        string? seen = null;
        _c.HostKeyReceived += (_, e) =>
        {
            seen = "SHA256:" + e.FingerPrintSHA256;
            e.CanTrust = RemoteStores.Trusted(spec, seen);
        };
        RemoteStores.ConnectPinned(spec, _c, _c.Connect, () => seen);
    }

    /// <summary>
    /// An empty joined path becomes ".", the login directory, because SFTP calls need a non-empty
    /// path.
    /// </summary>
    private string P(string path) => RemoteStores.Join(_base, path) is { Length: > 0 } p ? p : ".";

    public List<RemoteEntry> List(string path, CancellationToken ct)
    {
        var p = P(path);
        if (!_c.Exists(p)) return [];
        return _c.ListDirectory(p).Where(f => f.Name is not ("." or ".."))
            .Select(f => new RemoteEntry(f.Name, f.IsDirectory, f.IsDirectory ? 0 : f.Length)).ToList();
    }

    public void Upload(string localFile, string remotePath, CancellationToken ct)
    {
        // Missing parent folders are created first, because the SFTP upload does not create them.
        MakeFolder(RemoteStores.Parent(remotePath), ct);
        using var f = File.OpenRead(localFile);
        RemoteStores.Wait(_c.UploadFileAsync(f, P(remotePath), ct));
    }

    public void Download(string remotePath, string localFile, CancellationToken ct) =>
        RemoteStores.SaveTo(localFile, s => RemoteStores.Wait(_c.DownloadFileAsync(P(remotePath), s, ct)));

    public void Delete(string remotePath, CancellationToken ct)
    {
        var p = P(remotePath);
        if (_c.Exists(p)) DeleteTree(p, ct);
    }

    private void DeleteTree(string p, CancellationToken ct)
    {
        // Cancellation is checked per entry, so a cancelled delete can leave part of the tree
        // behind.
        ct.ThrowIfCancellationRequested();
        // The tree is removed depth first, because a directory can be deleted only after its
        // contents.
        if (!_c.Get(p).IsDirectory) { _c.DeleteFile(p); return; }
        foreach (var f in _c.ListDirectory(p).Where(f => f.Name is not ("." or "..")))
            DeleteTree(p + "/" + f.Name, ct);
        _c.DeleteDirectory(p);
    }

    public void MakeFolder(string remotePath, CancellationToken ct)
    {
        // Each missing level is created from the top down. An empty path yields nothing.
        foreach (var d in RemoteStores.Ancestry(RemoteStores.Join(_base, remotePath)))
            if (!_c.Exists(d)) _c.CreateDirectory(d);
    }

    public void Dispose() => _c.Dispose();
}
