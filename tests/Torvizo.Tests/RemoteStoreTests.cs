using Torvizo.Core.Common;
using Torvizo.Core.Remote;

namespace Torvizo.Tests;

/// <summary>Against the local servers that .ci/servers.sh starts (ports and users are the script's).</summary>
public class RemoteStoreTests
{
    /// <summary>
    /// WebDAV and S3 carry scheme and port inside Host, so their Port stays 0. SFTP and FTP/FTPS
    /// connect to a bare host on a fixed port.
    /// </summary>
    private static RemoteSpec Spec(RemoteProtocol p) => new()
    {
        Protocol = p, User = "torvizo", ProtectedPassword = Secrets.Protect("torvizo-test"), Bucket = "torvizo", Region = "us-east-1",
        Host = p switch { RemoteProtocol.WebDav => "http://127.0.0.1:24080", RemoteProtocol.S3 => "http://127.0.0.1:24090", _ => "127.0.0.1" },
        Port = p switch { RemoteProtocol.Sftp => 24022, RemoteProtocol.Ftp or RemoteProtocol.Ftps => 24021, _ => 0 },
    };

    [Theory]
    [InlineData(RemoteProtocol.Sftp)]
    [InlineData(RemoteProtocol.Ftps)]
    [InlineData(RemoteProtocol.Ftp)]
    [InlineData(RemoteProtocol.WebDav)]
    [InlineData(RemoteProtocol.S3)]
    public void Store_ListUploadDownloadDelete_RoundTrip(RemoteProtocol protocol)
    {
        using var tmp = new TempDir();
        var spec = Spec(protocol);
        // A fresh GUID folder per run keeps runs apart and is why the first List must be empty.
        spec.RemotePath = "torvizo-tests/" + Guid.NewGuid().ToString("N");
        // 70,000 bytes, later cut to 30,000. If the second upload did not truncate, the listing
        // would still show 70,000 and the check at 101 would fail.
        var data = new byte[70_000];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(tmp.Sub("in.bin"), data);
        var ct = CancellationToken.None;

        using (var store = RemoteStores.Create(spec))
        {
            Assert.Empty(store.List("", ct));
            store.Upload(tmp.Sub("in.bin"), "set 1/dati.bin", ct);
            data = data[..30_000];
            File.WriteAllBytes(tmp.Sub("in.bin"), data);
            store.Upload(tmp.Sub("in.bin"), "set 1/dati.bin", ct); // replaces the longer file
            store.MakeFolder("vuota", ct);
            // "set 1" exists only because the upload created it. "vuota" is an explicitly made
            // empty folder.
            Assert.Equal(["set 1", "vuota"], store.List("", ct).Where(e => e.IsFolder).Select(e => e.Name).Order());
            Assert.Equal(new RemoteEntry("dati.bin", false, data.Length), Assert.Single(store.List("set 1", ct)));
            store.Download("set 1/dati.bin", tmp.Sub("out", "dati.bin"), ct);
            Assert.Equal(data, File.ReadAllBytes(tmp.Sub("out", "dati.bin")));
            store.Delete("set 1", ct);
            Assert.Equal("vuota", Assert.Single(store.List("", ct)).Name);
            // Removes the test's whole GUID folder.
            store.Delete("", ct);
        }

        // SFTP and FTPS pin the first fingerprint seen; another one is refused before logging in.
        if (protocol is RemoteProtocol.Sftp or RemoteProtocol.Ftps)
        {
            Assert.StartsWith("SHA256:", spec.HostKeyFingerprint);
            // Reconnecting with the pinned fingerprint has to succeed before the mismatch case
            // means anything.
            RemoteStores.Create(spec).Dispose();
            // Any value that differs from the pinned one must be rejected.
            spec.HostKeyFingerprint = "SHA256:altro";
            Assert.Contains("rifiutato", Assert.Throws<InvalidOperationException>(() => RemoteStores.Create(spec)).Message);
        }
    }
}
