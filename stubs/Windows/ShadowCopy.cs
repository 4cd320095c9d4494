// Stand-in for Volume Shadow Copy: no snapshot of the volumes is taken; the backup reads the live files.
namespace Torvizo.Core.Disks;

public sealed class ShadowCopy : IDisposable
{
    public static ShadowCopy Create() => new();

    public string Map(string path) => Path.GetFullPath(path);

    public void Dispose() { }
}
