using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Torvizo.Core.Backup;
using Torvizo.Phone;

namespace Torvizo.Tests;

public class PhoneServerTests
{
    private static async Task<(PhoneServer, HttpClient)> Start(TempDir tmp, PhoneStore store)
    {
        var server = new PhoneServer(store, () => tmp.Sub("dest"), _ => true, 0, 0) { BindAddress = IPAddress.Loopback };
        await server.StartAsync();
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                Convert.ToHexStringLower(cert!.GetCertHash(HashAlgorithmName.SHA256)) == server.Fingerprint,
        };
        return (server, new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{server.Port}") });
    }

    [Fact]
    public async Task PairingWithTheCode_WrongCodeAndExpiredRefused()
    {
        using var tmp = new TempDir();
        var store = new PhoneStore(tmp.Sub("phone"));
        var (server, http) = await Start(tmp, store);
        await using var _ = server;
        PairingRequest? shown = null;
        PairedDevice? paired = null;
        server.PairingRequested += r => shown = r;
        server.DevicePaired += d => paired = d;

        var begin = await (await http.PostAsJsonAsync("/api/pair/begin", new PairBeginRequest("Pixel", "Pixel 8"))).Content.ReadFromJsonAsync<PairBeginResponse>();
        Assert.Equal(begin!.PairingId, shown!.PairingId);
        var wrong = shown.Code == "000000" ? "111111" : "000000";
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync("/api/pair/complete", new PairCompleteRequest(begin.PairingId, wrong))).StatusCode);
        var ok = await (await http.PostAsJsonAsync("/api/pair/complete", new PairCompleteRequest(begin.PairingId, shown.Code))).Content.ReadFromJsonAsync<PairCompleteResponse>();
        Assert.Equal("Pixel", store.Authenticate(ok!.Token)?.Name);
        Assert.Equal(ok.DeviceId, paired!.Id.ToString());

        server.PairingLifetime = TimeSpan.Zero;
        var qr = server.CreateQrPairing();
        Assert.Contains("pid=" + qr.PairingId, qr.Qr.ToUri());
        var expired = await http.PostAsJsonAsync("/api/pair/qr", new PairQrRequest(qr.PairingId, qr.Code, "Galaxy", "S24"));
        Assert.Equal(HttpStatusCode.Gone, expired.StatusCode);
        Assert.Single(store.Devices);
    }

    [Fact]
    public async Task ServerDoesNotStartInTheFreeEdition()
    {
        using var tmp = new TempDir();
        var lic = new Torvizo.Core.Licensing.LicenseService(new Torvizo.Core.Common.AppPaths(tmp.Path));
        await using var server = new PhoneServer(new PhoneStore(tmp.Sub("phone")), () => null, lic.IsEnabled, 0, 0);
        await Assert.ThrowsAsync<InvalidOperationException>(server.StartAsync);
        Assert.False(server.IsRunning);
    }

    [Fact]
    public async Task BackupSessions_CountUploadedVersionedAndMissing_BadTokenRefused()
    {
        using var tmp = new TempDir();
        var store = new PhoneStore(tmp.Sub("phone"));
        var (_, token) = store.AddDevice("Pixel", "Pixel 8");
        var (server, http) = await Start(tmp, store);
        await using var _ = server;

        async Task<BackupFinishResponse> Session(string auth, params (string Path, string Text)[] files)
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth);
            var list = files.Select(f => new PhoneFileInfo(f.Path, f.Text.Length, 1_700_000_000_000 + f.Text.Length)).ToList();
            var start = await http.PostAsJsonAsync("/api/backup/start", new BackupStartRequest(list));
            if (start.StatusCode != HttpStatusCode.OK) throw new HttpRequestException(null, null, start.StatusCode);
            var s = (await start.Content.ReadFromJsonAsync<BackupStartResponse>())!;
            foreach (var p in s.Needed)
            {
                var text = files.First(f => f.Path == p).Text;
                var up = await http.PostAsync($"/api/backup/{s.SessionId}/file?path={Uri.EscapeDataString(p)}", new StringContent(text));
                Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))), (await up.Content.ReadFromJsonAsync<UploadResponse>())!.Sha256);
            }
            return (await (await http.PostAsync($"/api/backup/{s.SessionId}/finish", null)).Content.ReadFromJsonAsync<BackupFinishResponse>())!;
        }

        var first = await Session(token, ("DCIM/a.jpg", "foto"), ("Download/b.pdf", "documento"));
        Assert.Equal((2, 0, 0, 0, 0), (first.Uploaded, first.Versioned, first.Unchanged, first.MissingOnPhone, first.Failed));
        var second = await Session(token, ("DCIM/a.jpg", "foto nuova"));
        Assert.Equal((1, 1, 0, 1, 0), (second.Uploaded, second.Versioned, second.Unchanged, second.MissingOnPhone, second.Failed));

        var jobFolder = tmp.Sub("dest", "Telefoni", "Pixel");
        Assert.Equal("foto nuova", File.ReadAllText(Path.Combine(jobFolder, "Corrente", "DCIM", "a.jpg")));
        Assert.Equal("foto", File.ReadAllText(Path.Combine(jobFolder, "Storico", second.Stamp, "DCIM", "a.jpg")));
        Assert.True(File.Exists(Path.Combine(jobFolder, "Corrente", "Download", "b.pdf")));
        Assert.Equal(2, BackupLayout.ReadManifest(jobFolder, second.Stamp).Files.Count);
        Assert.Equal("Pixel", BackupLayout.ReadInfo(jobFolder)!.JobName);
        Assert.Equal("1 nuovi/modificati, 0 invariati, 1 non più sul telefono", store.Devices.Single().LastBackupSummary);

        var bad = await Assert.ThrowsAsync<HttpRequestException>(() => Session("token-sbagliato", ("DCIM/a.jpg", "x")));
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
    }

    [Fact]
    public async Task UsbBackup_CopiesChosenCategories()
    {
        using var tmp = new TempDir();
        var phone = tmp.Sub("usb", "Galaxy");
        foreach (var (rel, text) in new[] { ("DCIM/Camera/a.jpg", "foto"), ("Music/b.mp3", "musica"), ("Download/c.pdf", "pdf") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(phone, rel))!);
            File.WriteAllText(Path.Combine(phone, rel), text);
        }
        Environment.SetEnvironmentVariable("TORVIZO_USB_PHONES", tmp.Sub("usb"));
        var usb = Assert.Single(UsbPhoneBackup.Connected());

        Task<UsbBackupResult> Run(BackupMode mode, params PhoneCategory[] c) => UsbPhoneBackup.RunAsync(usb, c, mode, tmp.Sub("dest"));
        var jobFolder = tmp.Sub("dest", "Telefoni", "Galaxy");

        var r1 = await Run(BackupMode.Current, PhoneCategory.Photos, PhoneCategory.Music);
        Assert.Equal((2, 0, 0, 0), (r1.Copied, r1.Unchanged, r1.MissingOnPhone, r1.Failed));
        File.Delete(Path.Combine(phone, "Music", "b.mp3"));
        File.WriteAllText(Path.Combine(phone, "DCIM", "Camera", "a.jpg"), "foto modificata");
        // Music is not chosen this time: its file, gone from the phone, is neither counted nor touched.
        var r2 = await Run(BackupMode.Current, PhoneCategory.Photos);
        Assert.Equal((1, 1, 0, 0), (r2.Copied, r2.Versioned, r2.Unchanged, r2.MissingOnPhone));
        Assert.True(File.Exists(Path.Combine(jobFolder, "Corrente", "Music", "b.mp3")));

        // Mirror deletes what the phone no longer has and keeps only its last point.
        await Run(BackupMode.Mirror, PhoneCategory.Photos, PhoneCategory.Music);
        File.Delete(Path.Combine(phone, "DCIM", "Camera", "a.jpg"));
        var r4 = await Run(BackupMode.Mirror, PhoneCategory.Photos, PhoneCategory.Music);
        Assert.Equal((0, 1), (r4.Copied, r4.MissingOnPhone));
        Assert.False(File.Exists(Path.Combine(jobFolder, "Specchio", "DCIM", "Camera", "a.jpg")));
        var svc = new RestoreService(new BackupLocation(jobFolder));
        Assert.True(svc.Verify(Assert.Single(svc.ListPoints()).Stamp, null, new Progress<BackupProgress>(), default).IsOk);
    }
}
