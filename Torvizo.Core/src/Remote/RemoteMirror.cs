using Torvizo.Core.Backup;
using Torvizo.Core.Common;

namespace Torvizo.Core.Remote;

/// <summary>
/// Backup su destinazione remota: l'esecuzione scrive nella cartella del lavoro nell'appoggio locale e lo stesso
/// albero va sul server in &lt;RemotePath&gt;/&lt;DestinationFolderName&gt;/. I dati restano anche nell'appoggio: le catene
/// vi cercano il set della base (ChainStore.HasData), senza il quale ogni esecuzione ripartirebbe da un set completo.
/// </summary>
public static class RemoteMirror
{
    /// <summary>Nell'appoggio: gli stamp dei punti presenti sul server, che vi hanno i dati completi.</summary>
    public const string ServerPointsFile = "punti-sul-server.txt";
    private static readonly string[] DataDirs = [BackupLayout.SetsDir, BackupLayout.ImagesDir];

    /// <summary>La cartella del lavoro nell'appoggio locale.</summary>
    public static BackupLocation StagingLocation(AppPaths paths, BackupJob job) =>
        new(Path.Combine(new DestinationResolver(paths).TryResolve(job.Destination, job.Id)!.RootPath, job.DestinationFolderName));

    /// <summary>Scarica torvizo-backup.json e i punti/*.json che mancano nell'appoggio.</summary>
    public static void PrepareStaging(IRemoteStore store, BackupLocation loc, BackupJob job, CancellationToken ct)
    {
        Fetch(store, job.DestinationFolderName, loc.JobFolder, n => n == BackupLayout.InfoFile, ct);
        Fetch(store, RemoteStores.Join(job.DestinationFolderName, BackupLayout.PointsDir),
            Path.Combine(loc.JobFolder, BackupLayout.PointsDir), n => n.EndsWith(".json"), ct);
        File.WriteAllLines(Path.Combine(loc.JobFolder, ServerPointsFile), store.List(RemoteStores.Join(job.DestinationFolderName, BackupLayout.PointsDir), ct)
            .Where(e => e.Name.EndsWith(".json")).Select(e => Path.GetFileNameWithoutExtension(e.Name)));
    }

    /// <summary>Scarica i set che mancano al punto: quelli dei suoi file; per le immagini la catena fino alla base.</summary>
    public static void HydrateForPoint(IRemoteStore store, BackupLocation loc, BackupJob job, string stamp, CancellationToken ct)
    {
        var m = BackupLayout.ReadManifest(loc.JobFolder, stamp);
        var need = m.Files.Select(f => f.Set ?? stamp).Append(stamp).ToHashSet();
        for (var p = m; m.Mode == BackupMode.DiskImage && p?.BaseStamp is { } s && need.Add(s);)
            p = File.Exists(BackupLayout.ManifestPath(loc.JobFolder, s)) ? BackupLayout.ReadManifest(loc.JobFolder, s) : null;
        foreach (var d in DataDirs)
            Fetch(store, RemoteStores.Join(job.DestinationFolderName, d), Path.Combine(loc.JobFolder, d), n => need.Contains(Stem(n)), ct);
    }

    /// <summary>Le voci di punti/, Set/ e Immagini/ ("Set/x.zip"): confrontate dopo l'esecuzione dicono cosa la conservazione ha tolto.</summary>
    internal static List<string> Entries(string jobFolder) =>
        DataDirs.Append(BackupLayout.PointsDir).Select(d => Path.Combine(jobFolder, d)).Where(Directory.Exists)
            .SelectMany(Directory.EnumerateFileSystemEntries).Select(p => Path.GetRelativePath(jobFolder, p).Replace('\\', '/')).ToList();

    /// <summary>
    /// Dopo un'esecuzione: carica i punti che il server non ha, prima i loro set e poi il punto (così un punto sul
    /// server ha sempre i dati completi), toglie dal server ciò che non c'è più di <paramref name="before"/>, infine torvizo-backup.json.
    /// </summary>
    internal static void Push(IRemoteStore store, string jobFolder, string remote, List<string> before, CancellationToken ct)
    {
        var points = RemoteStores.Join(remote, BackupLayout.PointsDir);
        var have = store.List(points, ct).Select(e => e.Name).ToHashSet();
        foreach (var s in BackupLayout.Stamps(jobFolder).Where(s => !have.Contains(s + ".json")))
        {
            foreach (var d in DataDirs.Where(d => Directory.Exists(Path.Combine(jobFolder, d))))
                foreach (var p in Directory.EnumerateFileSystemEntries(Path.Combine(jobFolder, d)).Where(p => Stem(Path.GetFileName(p)) == s))
                    Put(store, p, RemoteStores.Join(remote, d, Path.GetFileName(p)), ct);
            Put(store, BackupLayout.ManifestPath(jobFolder, s), RemoteStores.Join(points, s + ".json"), ct);
        }
        var now = Entries(jobFolder).ToHashSet();
        foreach (var gone in before.Where(e => !now.Contains(e))) store.Delete(RemoteStores.Join(remote, gone), ct);
        Put(store, Path.Combine(jobFolder, BackupLayout.InfoFile), RemoteStores.Join(remote, BackupLayout.InfoFile), ct);
    }

    private static string Stem(string name) => name.Split('.')[0];

    private static void Put(IRemoteStore store, string local, string remote, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (File.Exists(local)) store.Upload(local, remote, ct);
        else foreach (var p in Directory.EnumerateFileSystemEntries(local)) Put(store, p, RemoteStores.Join(remote, Path.GetFileName(p)), ct);
    }

    /// <summary>Scarica le voci scelte di una cartella remota (le cartelle per intero) che mancano in locale.</summary>
    private static void Fetch(IRemoteStore store, string remote, string local, Func<string, bool> pick, CancellationToken ct)
    {
        foreach (var e in store.List(remote, ct).Where(e => pick(e.Name)))
        {
            ct.ThrowIfCancellationRequested();
            var (r, l) = (RemoteStores.Join(remote, e.Name), Path.Combine(local, e.Name));
            if (e.IsFolder) Fetch(store, r, l, _ => true, ct);
            else if (!File.Exists(l)) store.Download(r, l, ct);
        }
    }
}
