/*
 * Wraps a recovered file record as a grid row, turning its size, date, deletion state and recovery
 * chance into Italian display strings, and adds a bindable selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Torvizo.Core.Recovery;

namespace Torvizo.App.ViewModels;

/// <summary>Sorgente di scansione: un volume specifico o un intero disco.</summary>
public sealed record RecoverySource(string Display, Func<BlockDevice> Open, int? DiskNumber, bool IsWholeDisk);

/// <summary>Una riga della griglia file recuperabili.</summary>
public sealed partial class RecoverableRow(RecoverableFile file) : ObservableObject
{
    public RecoverableFile File { get; } = file;
    public string Name => File.Name;
    public string Folder => File.Folder;
    /// <summary>
    /// Directories show an empty size. The raw byte count is still available through SizeBytes.
    /// </summary>
    public string Size => File.IsDirectory ? "" : Core.Common.Fmt.Bytes(File.Size);
    public long SizeBytes => File.Size;
    /// <summary>
    /// A missing modification time gives an empty string. Otherwise the time is shown day-first
    /// with a 24-hour clock.
    /// </summary>
    public string Modified => File.Modified?.ToString("dd/MM/yyyy HH:mm") ?? "";
    public string State => File.IsDeleted ? "Eliminato" : "Esistente";
    /// <summary>
    /// Any chance value other than the three named ones falls through to "Non supportato".
    /// </summary>
    public string Chance => File.Chance switch
    {
        RecoveryChance.Good => "Buona",
        RecoveryChance.Partial => "Parziale",
        RecoveryChance.Poor => "Scarsa",
        _ => "Non supportato",
    };
    public string Note => File.Note ?? "";

    /// <summary>Categoria "tipo" utile per i filtri rapidi.</summary>
    public string Category => RecoveryViewModel.CategoryOf(File.Extension);

    /// <summary>
    /// The toolkit's source generator turns this field into a public IsSelected property that
    /// raises change notifications, which is why the class is partial.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
