using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Torvizo.Core.Backup;
using Torvizo.Core.Licensing;

namespace Torvizo.Phone;

/// <summary>Una richiesta di associazione da mostrare all'utente: il codice e il QR da dare al telefono.</summary>
public sealed record PairingRequest(string PairingId, string Code, string DeviceName, string DeviceModel, QrPairing Qr);

/// <summary>Il server dei backup dei telefoni associati: HTTPS con certificato autofirmato, scoperta via UDP.</summary>
public sealed class PhoneServer : IAsyncDisposable
{
    public const string PhonesDir = "Telefoni";
    public const string DiscoveryProbe = "torvizo-discover";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Pending(string Code, DateTime ExpiresUtc, string Name, string Model);

    private sealed record Session(Guid DeviceId, PhoneBackupFolder Folder, ConcurrentDictionary<string, PhoneFileInfo> Needed);

    private readonly PhoneStore _store;
    private readonly Func<string?> _destinationRoot;
    private readonly Func<Module, bool> _isEnabled;
    private readonly int _port, _discoveryPort;
    private readonly X509Certificate2 _cert;
    private readonly ConcurrentDictionary<string, Pending> _pending = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private WebApplication? _app;
    private UdpClient? _udp;
    private CancellationTokenSource? _stop;

    public PhoneServer(PhoneStore store, Func<string?> destinationRoot, Func<Module, bool> isEnabled, int port = 47820, int discoveryPort = 47821)
    {
        _store = store;
        _destinationRoot = destinationRoot;
        _isEnabled = isEnabled;
        _port = port;
        _discoveryPort = discoveryPort;
        _cert = LoadCertificate(Path.Combine(store.Dir, "server.pfx"));
        Fingerprint = Convert.ToHexStringLower(_cert.GetCertHash(HashAlgorithmName.SHA256));
    }

    public bool IsRunning => _app is not null;
    /// <summary>La porta TCP in ascolto (quella assegnata quando il costruttore riceve 0).</summary>
    public int Port { get; private set; }
    public string Fingerprint { get; }
    public IPAddress BindAddress { get; set; } = IPAddress.Any;
    public TimeSpan PairingLifetime { get; set; } = TimeSpan.FromMinutes(5);
    private static string PcName => Environment.MachineName;

    /// <summary>Da un thread di lavoro.</summary>
    public event Action<PairingRequest>? PairingRequested;
    public event Action<PairedDevice>? DevicePaired;

    public async Task StartAsync()
    {
        if (_app is not null) return;
        if (!_isEnabled(Module.Phone)) throw new InvalidOperationException($"La funzione \"{ModuleInfo.Name(Module.Phone)}\" non è inclusa nella licenza attiva.");
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(o =>
        {
            // There is no body size limit, so a file upload of any size is accepted.
            o.Limits.MaxRequestBodySize = null;
            o.Listen(BindAddress, _port, l => l.UseHttps(_cert));
        });
        var app = b.Build();
        app.MapPost("/api/pair/begin", (PairBeginRequest r) => Begin(r));
        app.MapPost("/api/pair/complete", (PairCompleteRequest r) => Complete(r.PairingId, r.Code, "", ""));
        app.MapPost("/api/pair/qr", (PairQrRequest r) => Complete(r.PairingId, r.Code, r.DeviceName, r.DeviceModel));
        app.MapPost("/api/backup/start", (HttpContext c, BackupStartRequest r) => StartBackup(c, r));
        app.MapPost("/api/backup/{session}/file", (HttpContext c, string session, string path) => UploadAsync(c, session, path));
        app.MapPost("/api/backup/{session}/finish", (HttpContext c, string session) => FinishBackup(c, session));
        var udp = new UdpClient(new IPEndPoint(BindAddress, _discoveryPort));
        // The UDP socket is bound before the web host starts and is released if the start fails.
        try { await app.StartAsync(); }
        catch { udp.Dispose(); await app.DisposeAsync(); throw; }
        // The port is read after start, so a port of 0 becomes the one actually assigned. The
        // discovery reply needs this value.
        Port = new Uri(app.Urls.First()).Port;
        _stop = new CancellationTokenSource();
        _udp = udp;
        _ = AnswerDiscoveryAsync(udp, _stop.Token);
        // _app is set last, so IsRunning turns true only when HTTPS and discovery are both
        // running.
        _app = app;
    }

    public async Task StopAsync()
    {
        if (_app is not { } app) return;
        // _app is cleared first, so a second call returns at once. Open backup sessions are
        // dropped and must start again.
        _app = null;
        _stop?.Cancel();
        _udp?.Dispose();
        _sessions.Clear();
        await app.StopAsync();
        await app.DisposeAsync();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Un'associazione offerta dal PC col QR: il telefono la completa con /api/pair/qr.</summary>
    public PairingRequest CreateQrPairing() => NewPairing("", "");

    public void RejectPairing(string pairingId) => _pending.TryRemove(pairingId, out _);

    private PairingRequest NewPairing(string name, string model)
    {
        var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        // The code has six digits with leading zeros, so 42 gives "000042".
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _pending[id] = new Pending(code, DateTime.UtcNow + PairingLifetime, name, model);
        // When bound to all interfaces, the QR carries the first IPv4 address of an active
        // interface.
        var host = BindAddress.Equals(IPAddress.Any) ? LanAddress() : BindAddress.ToString();
        return new PairingRequest(id, code, name, model, new QrPairing(host, Port, Fingerprint, id, code, PcName));
    }

    private IResult Begin(PairBeginRequest r)
    {
        var req = NewPairing(r.DeviceName, r.DeviceModel);
        PairingRequested?.Invoke(req);
        return Results.Json(new PairBeginResponse(req.PairingId, (int)PairingLifetime.TotalSeconds));
    }

    private IResult Complete(string pairingId, string code, string name, string model)
    {
        // An expired pairing is removed and answered with 410.
        if (!_pending.TryGetValue(pairingId ?? "", out var p) || DateTime.UtcNow >= p.ExpiresUtc)
        {
            _pending.TryRemove(pairingId ?? "", out _);
            return Results.Text("Associazione scaduta o annullata: riprova dal telefono.", statusCode: 410);
        }
        // The code is compared in fixed time. A wrong code leaves the pairing pending until it
        // expires or is rejected.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(p.Code), Encoding.ASCII.GetBytes(code ?? "")))
            return Results.Text("Codice errato.", statusCode: 403);
        // Of two concurrent completions with the right code, only one removes the entry and
        // creates a device.
        if (!_pending.TryRemove(pairingId!, out _)) return Results.Text("Associazione già usata.", statusCode: 410);
        // The name sent at begin wins. A QR pairing has none, so the name from /api/pair/qr is
        // used.
        var (device, token) = _store.AddDevice(p.Name.Length > 0 ? p.Name : name, p.Model.Length > 0 ? p.Model : model);
        DevicePaired?.Invoke(device);
        return Results.Json(new PairCompleteResponse(device.Id.ToString(), token, PcName));
    }

    /// <summary>
    /// The scheme is matched without regard to case, and the token follows the 7 characters of
    /// "Bearer ".
    /// </summary>
    private PairedDevice? Authenticate(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? _store.Authenticate(h[7..].Trim()) : null;

    private IResult StartBackup(HttpContext c, BackupStartRequest r)
    {
        if (Authenticate(c) is not { } device) return Results.Unauthorized();
        if (_destinationRoot() is not { } root)
            return Results.Text("La destinazione dei backup dei telefoni non è collegata al PC.", statusCode: 503);
        // Earlier sessions of the same device are dropped, so only the newest one accepts uploads
        // and finish.
        foreach (var old in _sessions.Where(s => s.Value.DeviceId == device.Id)) _sessions.TryRemove(old.Key, out _);
        var folder = new PhoneBackupFolder(Path.Combine(root, PhonesDir, device.FolderName), device.Name, device.Id, BackupMode.Current);
        var needed = new ConcurrentDictionary<string, PhoneFileInfo>();
        // A file the folder already has unchanged, or a repeated path, is not requested.
        foreach (var f in r.Files ?? [])
            if (folder.NeedsCopy(f.Path, f.Size, MtimeUtc(f))) needed[f.Path] = f;
        var id = Guid.NewGuid().ToString("N");
        _sessions[id] = new Session(device.Id, folder, needed);
        return Results.Json(new BackupStartResponse(id, needed.Keys.ToList(), r.Files?.Count ?? 0, needed.Values.Sum(f => f.Size)));
    }

    private async Task<IResult> UploadAsync(HttpContext c, string session, string path)
    {
        if (Authenticate(c) is not { } device) return Results.Unauthorized();
        if (!_sessions.TryGetValue(session, out var s) || s.DeviceId != device.Id) return Results.NotFound();
        // Only paths returned by start can be uploaded, matched exactly as the phone sent them.
        if (!s.Needed.TryGetValue(path, out var f)) return Results.Text("File non richiesto: " + path, statusCode: 404);
        try
        {
            var hash = await s.Folder.SaveAsync(path, c.Request.Body, f.Size, MtimeUtc(f), c.RequestAborted);
            // The path is removed only after a successful save, so a failed upload can be retried
            // in the same session.
            s.Needed.TryRemove(path, out _);
            return Results.Json(new UploadResponse(hash, f.Size));
        }
        catch (IOException e) { return Results.Text(e.Message, statusCode: 400); }
    }

    private IResult FinishBackup(HttpContext c, string session)
    {
        if (Authenticate(c) is not { } device) return Results.Unauthorized();
        // TryRemove lets only one finish call run for a session.
        if (!_sessions.TryGetValue(session, out var s) || s.DeviceId != device.Id || !_sessions.TryRemove(session, out _)) return Results.NotFound();
        var r = s.Folder.Finish();
        _store.UpdateDevice(device.Id, d => { d.LastBackupUtc = DateTime.UtcNow; d.LastBackupSummary = r.Summary; });
        return Results.Json(new BackupFinishResponse(r.Copied, r.Versioned, r.Unchanged, r.MissingOnPhone, r.Failed, r.Stamp));
    }

    private async Task AnswerDiscoveryAsync(UdpClient udp, CancellationToken ct)
    {
        // The reply is built once, after Port is known. It carries the full fingerprint and its
        // first 16 hex characters.
        var reply = JsonSerializer.SerializeToUtf8Bytes(new DiscoveryReply("torvizo", 1, PcName, Port, Fingerprint, Fingerprint[..16]), Json);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var m = await udp.ReceiveAsync(ct);
                // Any other datagram is ignored, and a socket error does not stop the loop.
                if (Encoding.UTF8.GetString(m.Buffer).Trim() == DiscoveryProbe) await udp.SendAsync(reply, m.RemoteEndPoint, ct);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// MtimeMs counts milliseconds since the Unix epoch, so 1500 is 1.5 seconds after it.
    /// </summary>
    private static DateTime MtimeUtc(PhoneFileInfo f) => DateTimeOffset.FromUnixTimeMilliseconds(f.MtimeMs).UtcDateTime;

    /// <summary>
    /// This falls back to the host name when no IPv4 address is up.
    /// </summary>
    private static string LanAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? Dns.GetHostName();

    private static X509Certificate2 LoadCertificate(string pfx)
    {
        // The certificate is made once and kept in the store folder, so the fingerprint stays the
        // same across restarts.
        if (!File.Exists(pfx))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=Torvizo " + PcName, key, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
            // This extended key usage marks the certificate for TLS server authentication.
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            // It is valid from one day back, which covers small clock differences, for 20 years.
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            // The file is exported and loaded without a password.
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
