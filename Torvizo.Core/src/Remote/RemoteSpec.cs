namespace Torvizo.Core.Remote;

public enum RemoteProtocol { Sftp, Ftps, Ftp, WebDav, S3 }

public sealed class RemoteSpec
{
    public RemoteProtocol Protocol { get; set; } = RemoteProtocol.Sftp;
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string User { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string Region { get; set; } = "";
    /// <summary>
    /// Create decrypts this with Secrets.Unprotect. Null or empty means an empty password.
    /// </summary>
    public string? ProtectedPassword { get; set; }
    /// <summary>La prima vista; una diversa viene rifiutata.</summary>
    public string? HostKeyFingerprint { get; set; }

    public override string ToString() => Protocol switch
    {
        RemoteProtocol.S3 => $"s3://{Bucket}/{RemotePath}",
        RemoteProtocol.WebDav => $"{Host.TrimEnd('/')}/{RemotePath}",
        _ => $"{Protocol.ToString().ToLowerInvariant()}://{(User.Length > 0 ? User + "@" : "")}{Host}{(Port > 0 ? ":" + Port : "")}/{RemotePath}",
    };
}
