using Torvizo.Core.Backup;
using Torvizo.Core.Common;

namespace Torvizo.Phone;

public enum PhoneCategory { Photos, Videos, Music, Documents, Downloads }

public sealed record UsbPhone(string Name, string Id);

/// <summary>Backup di un telefono collegato via USB in "Telefoni\&lt;nome&gt;" della destinazione dei telefoni.</summary>
public static class UsbPhoneBackup
{
    private static readonly Dictionary<PhoneCategory, string[]> Folders = new()
    {
        [PhoneCategory.Photos] = ["DCIM", "Pictures"],
        [PhoneCategory.Videos] = ["Movies"],
        [PhoneCategory.Music] = ["Music"],
        [PhoneCategory.Documents] = ["Documents"],
        [PhoneCategory.Downloads] = ["Download"],
    };

    public static IReadOnlyList<UsbPhone> Connected() => UsbPhones.Connected().Select(p => new UsbPhone(p.Name, p.Id)).ToList();

    /// <summary>I file delle categorie non scelte restano come sono; progress va da 0 a 100.</summary>
    public static async Task<UsbBackupResult> RunAsync(UsbPhone phone, IEnumerable<PhoneCategory> categories, BackupMode mode,
        string destinationRoot, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // A category missing from Folders throws KeyNotFoundException. Repeated categories, and
        // folder names differing only in case, collapse into one top folder.
        var tops = categories.SelectMany(c => Folders[c]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folder = new PhoneBackupFolder(Path.Combine(destinationRoot, PhoneServer.PhonesDir, Fmt.SafeFileName(phone.Name)), phone.Name, null, mode);
        var needed = tops.SelectMany(t => UsbPhones.Files(phone.Id, t)).Where(f => folder.NeedsCopy(f.Path, f.Size, f.MtimeUtc)).ToList();
        long total = needed.Sum(f => f.Size), done = 0;
        foreach (var f in needed)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await using var s = UsbPhones.OpenRead(phone.Id, f.Path);
                await folder.SaveAsync(f.Path, s, f.Size, f.MtimeUtc, ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Telefono {phone.Name}: {f.Path} non copiato: {e.Message}");
            }
            // This counts even when the copy failed, so progress still ends at 100. Math.Max keeps
            // a run with nothing to copy from dividing by zero.
            done += f.Size;
            progress?.Report(100.0 * done / Math.Max(total, 1));
        }
        // The predicate matches a relative path by its first backslash-separated segment, ignoring
        // case, against the chosen top folders.
        return folder.Finish(rel => tops.Contains(rel.Split('\\')[0]));
    }
}
