// Stand-in for the Windows portable-device (MTP) stack that reaches a phone on a USB cable: each
// subfolder of the folder named by TORVIZO_USB_PHONES is one connected phone, holding its storage.
namespace Torvizo.Phone;

internal static class UsbPhones
{
    public static IEnumerable<(string Name, string Id)> Connected() =>
        Environment.GetEnvironmentVariable("TORVIZO_USB_PHONES") is { Length: > 0 } dir && Directory.Exists(dir)
            ? Directory.GetDirectories(dir).Order(StringComparer.Ordinal).Select(d => (Path.GetFileName(d), d))
            : [];

    /// <summary>Paths '/'-separated from the storage root.</summary>
    public static IEnumerable<(string Path, long Size, DateTime MtimeUtc)> Files(string id, string top)
    {
        var root = Path.Combine(id, top);
        if (!Directory.Exists(root)) return [];
        return new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
            .Select(f => (Path.GetRelativePath(id, f.FullName).Replace('\\', '/'), f.Length, f.LastWriteTimeUtc));
    }

    public static Stream OpenRead(string id, string path) => File.OpenRead(Path.Combine(id, path));
}
