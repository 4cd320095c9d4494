using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace Torvizo.App.Services;

public sealed record UpdateInfo(string VersionText, string Date, string Notes, Uri InstallerUrl, string InstallerSha256);

/// <summary>Canale degli aggiornamenti: il manifesto JSON all'indirizzo in TORVIZO_UPDATE_URL (non impostato = non configurato).</summary>
public static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static string? ManifestUrl =>
        Environment.GetEnvironmentVariable("TORVIZO_UPDATE_URL") is { Length: > 0 } u ? u : null;

    public static bool IsConfigured => ManifestUrl is not null;

    private static Version Current => Normalize((Assembly.GetEntryAssembly() ?? typeof(Updater).Assembly).GetName().Version ?? new Version(1, 0));

    public static string CurrentText => Current.ToString(3);

    /// <summary>La versione pubblicata se più recente di quella installata, altrimenti null.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        if (ManifestUrl is not { } url) return null;
        var m = await Http.GetFromJsonAsync<UpdateManifest>(url, ct)
            ?? throw new InvalidOperationException("Il manifesto degli aggiornamenti è vuoto.");
        if (!Version.TryParse(m.Version, out var latest))
            throw new InvalidOperationException($"Versione non valida nel manifesto: \"{m.Version}\".");
        return Normalize(latest) <= Current ? null : new UpdateInfo(m.Version, m.Date, m.Notes, new Uri(new Uri(url), m.Installer), m.InstallerSha256.Trim());
    }

    /// <summary>Scarica l'installer in un file temporaneo e ne controlla l'impronta SHA-256.</summary>
    public static async Task<string?> DownloadAsync(UpdateInfo info, IProgress<double> progress, CancellationToken ct)
    {
        var name = Path.GetFileName(info.InstallerUrl.LocalPath);
        var path = Path.Combine(Path.GetTempPath(), $"Torvizo-{info.VersionText}-{(name.Length > 0 ? name : "setup.exe")}");
        try
        {
            using var resp = await Http.GetAsync(info.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? 0;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(path))
            {
                var buf = new byte[81920];
                long done = 0;
                for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    sha.AppendData(buf, 0, n);
                    done += n;
                    if (total > 0) progress.Report(Math.Min(100, done * 100.0 / total));
                }
            }
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(info.InstallerSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Il file scaricato non corrisponde all'impronta SHA-256 del manifesto: aggiornamento scartato.");
            progress.Report(100);
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Avvia l'installer come amministratore e chiude l'app (l'installer la riapre).</summary>
    public static void RunInstaller(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" }); }
        catch (System.ComponentModel.Win32Exception e)
        {
            Dialogs.Error("Installazione non avviata", e.Message);
            return;
        }
        System.Windows.Application.Current.Shutdown();
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
