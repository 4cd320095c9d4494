using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace Torvizo.Core.Remote;

internal sealed class WebDavStore : IRemoteStore
{
    private static readonly XNamespace Dav = "DAV:";
    private readonly HttpClient _http;
    private readonly Uri _root;
    private readonly string _base;

    public WebDavStore(RemoteSpec spec, string password)
    {
        var url = RemoteStores.HostUrl(spec);
        url.Path = url.Path.TrimEnd('/') + "/";
        _root = url.Uri;
        _base = spec.RemotePath;
        // There is no overall timeout, because large transfers can take long. Only ct cancels.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Basic credentials are sent on every request, and only when a user is set.
        if (spec.User.Length > 0)
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(spec.User + ":" + password)));
    }

    private Uri Url(string path, bool folder = false) => Raw(RemoteStores.Join(_base, path), folder);

    private Uri Raw(string full, bool folder)
    {
        // Each segment is escaped on its own, so '/' stays a separator. "a b/c#" becomes
        // "a%20b/c%23".
        var rel = string.Join('/', full.Split('/').Select(Uri.EscapeDataString));
        // Folders get a trailing slash. The root stays the bare root.
        return new Uri(_root, rel.Length > 0 && folder ? rel + "/" : rel);
    }

    private HttpResponseMessage Send(string method, Uri url, CancellationToken ct, HttpContent? content = null,
        string? depth = null, params HttpStatusCode[] allowed)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), url) { Content = content };
        if (depth is not null) req.Headers.Add("Depth", depth);
        // With ResponseHeadersRead the body is streamed, not buffered, so callers must dispose the
        // response.
        var resp = _http.Send(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.IsSuccessStatusCode || allowed.Contains(resp.StatusCode)) return resp;
        resp.Dispose();
        throw new HttpRequestException($"WebDAV {method} {url.AbsolutePath}: errore {(int)resp.StatusCode} {resp.ReasonPhrase}", null, resp.StatusCode);
    }

    public List<RemoteEntry> List(string path, CancellationToken ct)
    {
        var url = Url(path, true);
        var body = new StringContent("<?xml version=\"1.0\"?><propfind xmlns=\"DAV:\"><prop><resourcetype/><getcontentlength/></prop></propfind>",
            Encoding.UTF8, "application/xml");
        // Depth 1 returns the folder plus its direct children. A 404 means a missing folder, which
        // is empty.
        using var resp = Send("PROPFIND", url, ct, body, "1", HttpStatusCode.NotFound);
        if (resp.StatusCode == HttpStatusCode.NotFound) return [];
        // Paths are compared unescaped and without a trailing slash, because servers vary in both.
        var self = Uri.UnescapeDataString(url.AbsolutePath).TrimEnd('/');
        var list = new List<RemoteEntry>();
        foreach (var r in XDocument.Load(resp.Content.ReadAsStream(ct)).Descendants(Dav + "response"))
        {
            // href may be an absolute path or a full URL, and resolving against url handles both.
            var href = Uri.UnescapeDataString(new Uri(url, r.Element(Dav + "href")!.Value.Trim()).AbsolutePath).TrimEnd('/');
            if (href == self) continue;
            var folder = r.Descendants(Dav + "collection").Any();
            // A missing or unparsable length gives 0.
            long.TryParse(r.Descendants(Dav + "getcontentlength").FirstOrDefault()?.Value, out var size);
            list.Add(new RemoteEntry(href[(href.LastIndexOf('/') + 1)..], folder, folder ? 0 : size));
        }
        return list;
    }

    public void Upload(string localFile, string remotePath, CancellationToken ct)
    {
        // PUT does not create parent collections, so they are created with MKCOL first.
        MakeFolder(RemoteStores.Parent(remotePath), ct);
        using var f = File.OpenRead(localFile);
        Send("PUT", Url(remotePath), ct, new StreamContent(f)).Dispose();
    }

    public void Download(string remotePath, string localFile, CancellationToken ct)
    {
        using var resp = Send("GET", Url(remotePath), ct);
        RemoteStores.SaveTo(localFile, s => resp.Content.ReadAsStream(ct).CopyTo(s));
    }

    public void Delete(string remotePath, CancellationToken ct) =>
        Send("DELETE", Url(remotePath), ct, allowed: HttpStatusCode.NotFound).Dispose();

    public void MakeFolder(string remotePath, CancellationToken ct)
    {
        foreach (var d in RemoteStores.Ancestry(RemoteStores.Join(_base, remotePath)))
            Send("MKCOL", Raw(d, true), ct, allowed: HttpStatusCode.MethodNotAllowed).Dispose();
    }

    public void Dispose() => _http.Dispose();
}
