using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

namespace Torvizo.Core.Remote;

/// <summary>Host è l'endpoint (vuoto = Amazon); una cartella vuota è un oggetto "prefisso/".</summary>
internal sealed class S3Store : IRemoteStore
{
    private readonly AmazonS3Client _c;
    private readonly string _bucket, _base;

    public S3Store(RemoteSpec spec, string password)
    {
        if (string.IsNullOrWhiteSpace(spec.Bucket)) throw new ArgumentException("Indicare il bucket.");
        _bucket = spec.Bucket.Trim();
        _base = spec.RemotePath;
        // An empty region falls back to us-east-1, which is also used as the signing region for
        // custom endpoints.
        var region = string.IsNullOrWhiteSpace(spec.Region) ? "us-east-1" : spec.Region.Trim();
        var config = new AmazonS3Config { RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(region) };
        if (!string.IsNullOrWhiteSpace(spec.Host))
        {
            // Servizi compatibili (MinIO, Backblaze, Wasabi…): indirizzi a percorso e niente checksum facoltativi.
            config.ServiceURL = RemoteStores.HostUrl(spec).Uri.ToString();
            config.AuthenticationRegion = region;
            // Path style puts the bucket in the URL path, not in the host name.
            config.ForcePathStyle = true;
            config.RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED;
            config.ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED;
        }
        _c = new AmazonS3Client(new BasicAWSCredentials(spec.User, password), config);
    }

    private string Key(string path) => RemoteStores.Join(_base, path);

    /// <summary>
    /// Pages are fetched lazily, one request per page. The loop stops when IsTruncated is not true,
    /// so null counts as the last page.
    /// </summary>
    private IEnumerable<ListObjectsV2Response> Pages(string prefix, string? delimiter, CancellationToken ct)
    {
        var req = new ListObjectsV2Request { BucketName = _bucket, Prefix = prefix, Delimiter = delimiter };
        ListObjectsV2Response page;
        do
        {
            page = RemoteStores.Wait(_c.ListObjectsV2Async(req, ct));
            yield return page;
            req.ContinuationToken = page.NextContinuationToken;
        } while (page.IsTruncated == true);
    }

    /// <summary>
    /// Folder("a/b") is "a/b/". An empty key gives "", which lists the whole bucket.
    /// </summary>
    private static string Folder(string key) => key.Length > 0 ? key + "/" : "";

    public List<RemoteEntry> List(string path, CancellationToken ct)
    {
        var prefix = Folder(Key(path));
        var list = new List<RemoteEntry>();
        foreach (var page in Pages(prefix, "/", ct))
        {
            // Common prefixes are the subfolders. With prefix "a/", "a/b/" becomes "b".
            list.AddRange((page.CommonPrefixes ?? []).Select(p => new RemoteEntry(p[prefix.Length..].TrimEnd('/'), true, 0)));
            // The length filter drops the "a/" marker object that stands for the listed folder
            // itself.
            list.AddRange((page.S3Objects ?? []).Where(o => o.Key.Length > prefix.Length)
                .Select(o => new RemoteEntry(o.Key[prefix.Length..], false, o.Size ?? 0)));
        }
        return list;
    }

    public void Upload(string localFile, string remotePath, CancellationToken ct)
    {
        // S3 has no real folders, so nothing needs creating before the upload.
        using var transfer = new TransferUtility(_c);
        RemoteStores.Wait(transfer.UploadAsync(localFile, _bucket, Key(remotePath), ct));
    }

    public void Download(string remotePath, string localFile, CancellationToken ct)
    {
        using var obj = RemoteStores.Wait(_c.GetObjectAsync(_bucket, Key(remotePath), ct));
        // The response stream must stay open until the copy ends, so obj is disposed only after
        // SaveTo.
        RemoteStores.SaveTo(localFile, s => obj.ResponseStream.CopyToAsync(s, ct).GetAwaiter().GetResult());
    }

    public void Delete(string remotePath, CancellationToken ct)
    {
        var key = Key(remotePath);
        // With no delimiter, every key at any depth under "key/" is listed, including the folder
        // marker.
        var keys = Pages(Folder(key), null, ct).SelectMany(p => p.S3Objects ?? []).Select(o => o.Key).ToList();
        // This also deletes a plain object named key. S3 accepts deleting a key that does not
        // exist. An empty key (the root) deletes everything under the base without adding "".
        if (key.Length > 0) keys.Add(key);
        foreach (var k in keys) RemoteStores.Wait(_c.DeleteObjectAsync(_bucket, k, ct));
    }

    public void MakeFolder(string remotePath, CancellationToken ct)
    {
        var key = Key(remotePath);
        if (key.Length > 0)
            RemoteStores.Wait(_c.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = key + "/", ContentBody = "" }, ct));
    }

    public void Dispose() => _c.Dispose();
}
