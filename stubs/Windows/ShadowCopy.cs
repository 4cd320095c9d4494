// Stand-in for Volume Shadow Copy: no snapshot of the volumes is taken; the backup reads the live files.
namespace Torvizo.Core.Disks;

/// <summary>Una copia shadow dei volumi per la durata di un'esecuzione.</summary>
public sealed class ShadowCopy : IDisposable
{
    public static ShadowCopy Create() => new();

    /// <summary>Il percorso da cui leggere path nella copia (qui il file stesso).</summary>
    public string Map(string path) => Path.GetFullPath(path);

    public void Dispose() { }
}
