/*
 * Drives the disk and partition management page. The constructor hands Show to ShowsDisks, and
 * RefreshAsync loads disks through LoadDisksAsync. Show rebuilds the disk rows and restores the
 * previous selection, and the generated OnSelectedDiskChanged handler rebuilds the partition rows,
 * the proportional segment bar and the system-disk warning. Each command passes Guard, asks for
 * confirmation or form input, runs its App.Disks call inside RunBusyAsync, and then refreshes, so
 * the page re-reads the disks after every change. Formatting, imaging and surface testing report
 * percentages through ReportProgress.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Torvizo.App.Services;
using Torvizo.Core.Disks;
using Torvizo.Core.Common;

namespace Torvizo.App.ViewModels
{
    public sealed partial class DisksViewModel : PageViewModel
    {
        public override string Title => "Dischi e partizioni";
        public override double MinPageHeight => 600;

        /// <summary>
        /// Partition segments take these six brushes in offset order and cycle, so a seventh
        /// partition reuses the first colour; unallocated gaps use the "Border" resource instead.
        /// </summary>
        private static readonly Brush[] Palette =
        [
            new SolidColorBrush(Color.FromRgb(13, 148, 136)),
            new SolidColorBrush(Color.FromRgb(2, 132, 199)),
            new SolidColorBrush(Color.FromRgb(79, 70, 229)),
            new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            new SolidColorBrush(Color.FromRgb(180, 83, 9)),
            new SolidColorBrush(Color.FromRgb(190, 24, 93))
        ];

        /// <summary>
        /// Choices for the create and format forms; FormatInternal compares the chosen text with
        /// "FAT32", so these strings must stay exact.
        /// </summary>
        private static readonly string[] FileSystems = ["NTFS", "exFAT", "FAT32"];

        public ObservableCollection<DiskRow> Disks { get; } = [];
        public ObservableCollection<PartitionRow> Partitions { get; } = [];
        /// <summary>
        /// One entry per partition in offset order plus unallocated gaps, each carrying its
        /// fraction of the disk size as width.
        /// </summary>
        public ObservableCollection<DiskSegment> Segments { get; } = [];

        [ObservableProperty] private DiskRow? _selectedDisk;
        [ObservableProperty] private PartitionRow? _selectedPartition;
        [ObservableProperty] private string _diskWarning = "";

        public DisksViewModel()
        {
            ShowsDisks(Show);
        }

        public override void OnShown()
        {
            // Loads automatically only when the list is empty and nothing is busy; later visits
            // keep the existing rows until Refresh.
            if (Disks.Count == 0 && !IsBusy)
            {
                _ = RefreshAsync();
            }
        }

        [RelayCommand]
        private Task Refresh() => RefreshAsync();

        private async Task RefreshAsync()
        {
            await LoadDisksAsync();
            // The count message is skipped while another busy operation runs, so it doesn't
            // replace that operation's status.
            if (!IsBusy) Status = $"{Disks.Count} dischi trovati.";
        }

        private void Show(List<DiskInfo> list)
        {
            // The selected disk and partition numbers are captured first, because clearing Disks
            // and reassigning SelectedDisk drop the current selection.
            var selectedNumber = SelectedDisk?.Disk.Number;
            var selectedPart = SelectedPartition?.Number;
            Disks.Clear();
            foreach (var d in list) Disks.Add(new DiskRow(d));
            // Reselects the same disk number if it still exists, otherwise the first disk, or null
            // when no disks are found.
            SelectedDisk = Disks.FirstOrDefault(d => d.Disk.Number == selectedNumber) ?? Disks.FirstOrDefault();
            // The old partition number is looked up in the rebuilt Partitions only when the same
            // disk number was reselected; if that partition is gone, the selection becomes null.
            if (SelectedDisk?.Disk.Number == selectedNumber)
            {
                SelectedPartition = Partitions.FirstOrDefault(p => p.Number == selectedPart);
            }
        }

        partial void OnSelectedDiskChanged(DiskRow? value)
        {
            // All three outputs are cleared first, so a null selection leaves an empty table, no
            // bar and no warning.
            Partitions.Clear();
            Segments.Clear();
            DiskWarning = "";
            if (value == null) return;

            var disk = value.Disk;
            foreach (var p in disk.Partitions) Partitions.Add(new PartitionRow(p));

            // pos is the byte end of the previous partition; gaps over 16 MiB before a partition
            // or after the last one become "Non allocato" segments. For a 100 GiB disk with one 50
            // GiB partition at 1 MiB, the 1 MiB lead-in is skipped, the partition gets width 0.5
            // and the tail gets about 0.5.
            long pos = 0;
            var i = 0;
            foreach (var p in disk.Partitions.OrderBy(p => p.Offset))
            {
                if (p.Offset - pos > 16 * 1024 * 1024)
                {
                    Segments.Add(new DiskSegment($"Non allocato\n{Fmt.Bytes(p.Offset - pos)}",
                        (double)(p.Offset - pos) / disk.Size, (Brush)Application.Current.Resources["Border"], null));
                }
                // Drive letter first, then the volume label, or the type description when the
                // label is empty or missing.
                var label = $"{(p.DriveLetter != null ? p.DriveLetter + ": " : "")}{(p.Volume?.Label is { Length: > 0 } ? p.Volume.Label : p.TypeDescription)}";
                Segments.Add(new DiskSegment($"{label}\n{Fmt.Bytes(p.Size)} {p.Volume?.FileSystem}",
                    (double)p.Size / disk.Size, Palette[i++ % Palette.Length], p));
                pos = p.Offset + p.Size;
            }
            if (disk.Size - pos > 16 * 1024 * 1024)
            {
                Segments.Add(new DiskSegment($"Non allocato\n{Fmt.Bytes(disk.Size - pos)}",
                    (double)(disk.Size - pos) / disk.Size, (Brush)Application.Current.Resources["Border"], null));
            }

            // The warning is shown for protected disks and for any disk that
            // DiskManager.HostsWindows reports.
            if (disk.IsProtected || DiskManager.HostsWindows(disk))
                DiskWarning = "Disco di sistema: le operazioni che possono cancellare dati sono bloccate per sicurezza.";
        }

        /// <summary>
        /// Reads the current selection each time, so commands copy it into d once and act on that
        /// snapshot even if the selection changes during awaits.
        /// </summary>
        private DiskInfo? Disk => SelectedDisk?.Disk;

        /// <summary>
        /// Returns false silently when RequireAdmin is false or no disk is selected, and with a
        /// message when a partition is required but none is selected. Every command except
        /// ShowHealth calls it first, which is why the later Disk! and SelectedPartition! are
        /// non-null.
        /// </summary>
        private bool Guard(bool needPartition = false)
        {
            if (!RequireAdmin()) return false;
            if (Disk == null) return false;
            if (needPartition && SelectedPartition == null)
            {
                Dialogs.Info("Seleziona una partizione", "Scegli prima una partizione nell'elenco.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps a synchronous disk action as a busy operation, then reloads the disk list so the
        /// page shows the result.
        /// </summary>
        private async Task RunAndRefreshAsync(string status, Action action)
        {
            await RunBusyAsync(status, _ => { action(); return Task.CompletedTask; });
            await RefreshAsync();
        }

        [RelayCommand]
        private async Task InitializeDisk()
        {
            if (!Guard()) return;
            var d = Disk!;

            var form = new FormDialog("Inizializza disco",
                $"Disco {d.Number}: {d.FriendlyName} ({Fmt.Bytes(d.Size)}).\n" +
                "Crea la tabella delle partizioni su un disco nuovo o appena cancellato, così potrai creare partizioni. " +
                "Non serve sui dischi già in uso.", "Inizializza")
                .Choice("style", "Tipo di tabella", new[] { "GPT (consigliato, dischi oltre 2 TB)", "MBR (compatibilità con sistemi datati)" });
            if (!form.Show()) return;

            // The style is chosen by the prefix of the choice text, so the GPT label must keep
            // starting with "GPT"; the other choice means MBR.
            var style = form.GetText("style").StartsWith("GPT") ? PartitionStyle.Gpt : PartitionStyle.Mbr;
            await RunAndRefreshAsync("Inizializzazione…", () => App.Disks.InitializeDisk(d.Number, style));
        }

        [RelayCommand]
        private async Task ClearDisk()
        {
            if (!Guard()) return;
            var d = Disk!;
            // Operations that wipe a whole disk use ConfirmTyped with a confirmation word, while
            // reversible ones use plain Confirm.
            if (!Dialogs.ConfirmTyped("Cancella tutto il disco",
                $"Tutte le partizioni e i dati del disco {d.Number} ({d.FriendlyName}, {Fmt.Bytes(d.Size)}) verranno eliminati.",
                "CANCELLA")) return;
            await RunAndRefreshAsync("Cancellazione del disco…", () => App.Disks.ClearDisk(d.Number));
        }

        [RelayCommand]
        private async Task ConvertStyle()
        {
            if (!Guard()) return;
            var d = Disk!;
            // The target is always the opposite style; since only Gpt maps to Mbr, a Raw disk also
            // targets GPT.
            var target = d.Style == PartitionStyle.Gpt ? PartitionStyle.Mbr : PartitionStyle.Gpt;
            if (!Dialogs.ConfirmTyped($"Converti in {target}",
                $"Per convertire il disco {d.Number} in {target} tutte le partizioni vengono eliminate. I dati andranno persi.", "CONVERTI"))
                return;
            await RunAndRefreshAsync("Conversione…", () => App.Disks.ConvertStyle(d.Number, target));
        }

        [RelayCommand]
        private async Task ToggleOnline()
        {
            if (!Guard()) return;
            var d = Disk!;
            if (!Dialogs.Confirm(d.IsOffline ? "Mettere il disco online?" : "Mettere il disco offline?",
                d.IsOffline ? $"Il disco {d.Number} ({d.FriendlyName}) tornerà disponibile e le sue partizioni riceveranno di nuovo le lettere di unità."
                            : $"Il disco {d.Number} ({d.FriendlyName}) non sarà più accessibile finché non lo rimetti online. I dati non vengono modificati, " +
                              "ma i programmi che lo stanno usando perderanno l'accesso.",
                d.IsOffline ? "Metti online" : "Metti offline", false)) return;
            // SetDiskOnline receives d.IsOffline: true brings an offline disk online, and false
            // takes an online disk offline. The dialog, status and flag all come from the same
            // snapshot.
            await RunAndRefreshAsync(d.IsOffline ? "Messa online…" : "Messa offline…", () => App.Disks.SetDiskOnline(d.Number, d.IsOffline));
        }

        [RelayCommand]
        private async Task ShowHealth()
        {
            // Needs only a selection, not Guard, so no admin check is made before reading health.
            if (Disk == null) return;

            DiskHealthReport? h = null;
            var number = Disk.Number;
            // h is set inside the callback; if it is still null afterwards, no dialog is shown.
            await RunBusyAsync("Lettura dello stato di salute…", _ => { h = App.Disks.GetHealth(number); return Task.CompletedTask; });
            if (h == null) return;

            var sb = new System.Text.StringBuilder();
            // Four health states map to labels; any other value shows "Sconosciuto".
            sb.AppendLine($"Stato: {h.Health switch { HealthState.Healthy => "Buono", HealthState.Warning => "Attenzione", HealthState.Unhealthy => "Guasto", _ => "Sconosciuto" }}");
            sb.AppendLine($"Tipo: {h.MediaType}   Stato operativo: {h.OperationalStatus}");
            // Each optional metric is printed only when the report has a value, and notes follow
            // in their given order.
            if (h.SmartPredictsFailure is { } failing)
                sb.AppendLine(failing ? "SMART: GUASTO IMMINENTE PREVISTO — fai subito un backup!" : "SMART: nessun guasto previsto");
            if (h.TemperatureC is { } t) sb.AppendLine($"Temperatura: {t} °C");
            if (h.WearPercent is { } w) sb.AppendLine($"Usura: {w}%");
            // N0 adds culture group separators and drops decimals, e.g. 12345 shows as "12,345" or
            // "12.345".
            if (h.PowerOnHours is { } hours) sb.AppendLine($"Ore di accensione: {hours:N0}");
            if (h.ReadErrorsUncorrected is { } re) sb.AppendLine($"Errori di lettura non corretti: {re:N0}");
            if (h.WriteErrorsUncorrected is { } we) sb.AppendLine($"Errori di scrittura non corretti: {we:N0}");
            foreach (var note in h.Notes) sb.AppendLine(note);

            Dialogs.Info($"Salute del disco {number}", sb.ToString());
        }

        [RelayCommand]
        private async Task SurfaceTest()
        {
            if (!Guard()) return;
            var d = Disk!;
            if (!Dialogs.Confirm("Test di superficie",
                $"Il disco {d.Number} verrà letto per intero per trovare settori danneggiati o lenti (sola lettura, nessun dato modificato). " +
                $"Può richiedere molto tempo ({Fmt.Bytes(d.Size)}).", "Avvia test", false)) return;

            Torvizo.Core.Recovery.ImagingResult? result = null;
            // The raw handle is opened and disposed inside the busy callback. DiskImager.Copy gets
            // no output path, 2 retries and a 1500 ms slow threshold, and ct from RunBusyAsync is
            // passed through.
            await RunBusyAsync("Test di superficie…", ct =>
            {
                using var raw = Torvizo.Core.Recovery.RawDevice.OpenPhysicalDisk(d.Number);
                result = Torvizo.Core.Recovery.DiskImager.Copy(raw, null,
                    new Progress<Torvizo.Core.Recovery.ImagingProgress>(p => ReportProgress(100.0 * p.Done / p.Total,
                        $"Lettura {Fmt.Bytes(p.Done)} di {Fmt.Bytes(p.Total)} — {Fmt.Bytes((long)p.BytesPerSecond)}/s — settori illeggibili: {p.BadSectors}")),
                    ct, retries: 2, slowThresholdMs: 1500);
                return Task.CompletedTask;
            }, keepScreenAwake: false);

            // A missing or cancelled result shows nothing; otherwise the message gives the
            // unreadable-sector count or the duration, plus slow zones when any.
            if (result == null || result.Cancelled) return;
            var message = result.BadSectorOffsets.Count == 0 ? "Nessun settore illeggibile. Durata " + Fmt.Duration(result.Elapsed) + "." :
                $"ATTENZIONE: {result.BadSectorOffsets.Count} settori illeggibili. Copia subito i dati importanti (Recupero dati → Crea immagine).";
            if (result.SlowBlocks.Count > 0) message += $"\n{result.SlowBlocks.Count} zone con lettura molto lenta (possibile degrado).";
            Status = message;
            Dialogs.Info("Test di superficie completato", message);
        }

        [RelayCommand]
        private async Task CreateImage()
        {
            if (!Guard()) return;
            var d = Disk!;

            // Never back up onto the disk being backed up.
            var path = Pickers.Save("Salva immagine del disco", "Immagine disco (*.img)|*.img", $"Disco{d.Number}.img");
            if (path == null) return;
            // Compares the save path's root with each partition's letter, so saving to
            // "E:\img\Disco1.img" is refused when partition E is on this disk; a root without a
            // drive letter is not matched.
            var root = Path.GetPathRoot(path)!;
            if (d.Partitions.Any(p => p.DriveLetter is { } l && root.StartsWith($"{l}:", StringComparison.OrdinalIgnoreCase)))
            {
                Dialogs.Error("Destinazione non valida", "L'immagine non può essere salvata sullo stesso disco che si sta copiando.");
                return;
            }

            if (!Dialogs.Confirm("Creare l'immagine del disco?",
                $"Il disco {d.Number} ({d.FriendlyName}) verrà letto per intero e copiato in:\n{path}\n\n" +
                $"Servono fino a {Fmt.Bytes(d.Size)} liberi sulla destinazione. " +
                "Il disco di origine non viene modificato. " +
                "Puoi annullare in qualsiasi momento.", "Crea immagine", false)) return;

            Torvizo.Core.Recovery.ImagingResult? result = null;
            await RunBusyAsync("Creazione immagine…", ct =>
            {
                using var raw = Torvizo.Core.Recovery.RawDevice.OpenPhysicalDisk(d.Number);
                result = Torvizo.Core.Recovery.DiskImager.CreateImage(raw, path,
                    new Progress<Torvizo.Core.Recovery.ImagingProgress>(p => ReportProgress(100.0 * p.Done / p.Total,
                        $"Copia {Fmt.Bytes(p.Done)} di {Fmt.Bytes(p.Total)} — {Fmt.Bytes((long)p.BytesPerSecond)}/s — settori illeggibili: {p.BadSectors}")), ct);
                return Task.CompletedTask;
            }, keepScreenAwake: false);

            // The result reports bytes read and unreadable sectors; a cancelled run shows nothing.
            if (result != null && !result.Cancelled)
                Dialogs.Info("Immagine creata", $"{path}\n{Fmt.Bytes(result.BytesRead)} copiati, {result.BadSectorOffsets.Count} settori illeggibili.");
        }

        [RelayCommand]
        private async Task CreatePartition()
        {
            if (!Guard()) return;
            var d = Disk!;
            // A Raw disk has no partition table, so creation is refused until InitializeDisk has
            // run.
            if (d.Style == PartitionStyle.Raw)
            {
                Dialogs.Info("Disco non inizializzato", "Prima inizializza il disco (GPT o MBR).");
                return;
            }

            var form = new FormDialog("Nuova partizione",
                $"Spazio non allocato: {Fmt.Bytes(d.UnallocatedSize)}.", "Crea")
                .Text("size", "Dimensione in GB", "", "Vuoto = tutto lo spazio libero.")
                .Choice("fs", "File system", FileSystems)
                .Text("label", "Etichetta", "Nuovo volume");
            if (!form.Show()) return;

            long? size = null;
            // Empty input leaves size null, which asks CreatePartition for all free space as the
            // form hint says. Otherwise a comma or dot decimal is accepted and must be positive:
            // "12,5" parses to 12.5.
            if (form.GetText("size").Length > 0)
            {
                if (!double.TryParse(form.GetText("size").Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var gb) || gb <= 0)
                {
                    Dialogs.Error("Dimensione non valida", "Inserisci un numero di GB (es. 100 o 12,5).");
                    return;
                }
                // GB is binary here, and the cast truncates: 12.5 × 1024³ = 13421772800 bytes.
                size = (long)(gb * 1024 * 1024 * 1024);
            }

            var fs = form.GetText("fs");
            var label = form.GetText("label");

            await RunAndRefreshAsync("Creazione partizione…", () =>
            {
                // Creation and formatting run in one busy action, and the partition number
                // returned by CreatePartition is the one FormatInternal formats.
                var partition = App.Disks.CreatePartition(d.Number, size, null, true, false);
                FormatInternal(d.Number, partition, fs, label, true);
            });
        }

        private void FormatInternal(int disk, int partition, string fs, string label, bool quick)
        {
            // The disk is re-read to get the partition's current size; First throws if the number
            // is not found.
            var entry = App.Disks.GetDisk(disk).Partitions.First(x => x.PartitionNumber == partition);

            // The built-in FAT32 formatter is used beyond 32 GB.
            if (fs == "FAT32" && entry.Size > 32L * 1024 * 1024 * 1024)
            {
                // The threshold is 32 × 1024³ = 34359738368 bytes, so exactly 32 GiB still uses
                // App.Disks.Format. The quick flag isn't used on this path, and Math.Max keeps a
                // zero total from being a divisor.
                Fat32Formatter.FormatPartition(App.Disks, disk, partition, label, null,
                    new Progress<(long Done, long Total)>(x => ReportProgress(100.0 * x.Done / Math.Max(1, x.Total))));
            }
            else
            {
                App.Disks.Format(disk, partition, fs, label, quick);
            }
        }

        [RelayCommand]
        private async Task FormatPartition()
        {
            if (!Guard(true)) return;
            var d = Disk!;
            var p = SelectedPartition!.Partition;

            var form = new FormDialog("Formatta partizione",
                "Tutti i dati della partizione verranno cancellati.", "Formatta", danger: true)
                .Choice("fs", "File system", FileSystems, p.Volume?.FileSystem is "NTFS" or "exFAT" or "FAT32" ? p.Volume!.FileSystem : "NTFS")
                .Text("label", "Etichetta", p.Volume?.Label ?? "")
                .Check("quick", "Formattazione rapida", true);
            if (!form.Show()) return;

            // The form is marked danger and then a typed confirmation follows; the form values are
            // read only after both pass.
            if (!Dialogs.ConfirmTyped("Conferma formattazione",
                $"Partizione {p.PartitionNumber} {(p.DriveLetter != null ? $"({p.DriveLetter}:)" : "")} del disco {d.Number}: i dati andranno persi.", "FORMATTA"))
                return;

            var fs = form.GetText("fs");
            var label = form.GetText("label");
            var quick = form.GetBool("quick");

            await RunAndRefreshAsync("Formattazione…", () => FormatInternal(d.Number, p.PartitionNumber, fs, label, quick));
        }

        [RelayCommand]
        private async Task DeletePartition()
        {
            if (!Guard(true)) return;
            var d = Disk!;
            var p = SelectedPartition!.Partition;
            if (!Dialogs.ConfirmTyped("Elimina partizione",
                $"La partizione {p.PartitionNumber} ({Fmt.Bytes(p.Size)}) del disco {d.Number} e i suoi dati verranno eliminati.", "ELIMINA")) return;
            await RunAndRefreshAsync("Eliminazione…", () => App.Disks.DeletePartition(d.Number, p.PartitionNumber));
        }

        [RelayCommand]
        private async Task ResizePartition()
        {
            if (!Guard(true)) return;
            var d = Disk!;
            var p = SelectedPartition!.Partition;

            (long Min, long Max) range = default;
            // The allowed range comes from App.Disks before the form opens; a Max of 0 ends the
            // command without a dialog.
            await RunBusyAsync("Calcolo delle dimensioni consentite…", _ =>
            {
                range = App.Disks.GetSupportedSize(d.Number, p.PartitionNumber);
                return Task.CompletedTask;
            });
            if (range.Max == 0) return;

            var form = new FormDialog("Ridimensiona partizione",
                $"Dimensione attuale: {Fmt.Bytes(p.Size)}. Consentita: da {Fmt.Bytes(range.Min)} a {Fmt.Bytes(range.Max)}.", "Ridimensiona")
                .Text("size", "Nuova dimensione in GB", (p.Size / 1024.0 / 1024 / 1024).ToString("0.##", CultureInfo.InvariantCulture));
            if (!form.Show()) return;

            if (!double.TryParse(form.GetText("size").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var gb))
            {
                Dialogs.Error("Valore non valido", "Inserisci un numero di GB.");
                return;
            }
            var target = (long)(gb * 1024 * 1024 * 1024);
            // Out-of-range values are clamped rather than rejected: 500 GB against a 200 GiB
            // maximum becomes 200 GiB, and the confirmation shows the clamped size.
            target = Math.Clamp(target, range.Min, range.Max);

            if (!Dialogs.Confirm("Ridimensionare la partizione?",
                $"Partizione {p.PartitionNumber} {(p.DriveLetter != null ? $"({p.DriveLetter}:) " : "")}del disco {d.Number}: " +
                $"da {Fmt.Bytes(p.Size)} a {Fmt.Bytes(target)}.\n" +
                "I dati restano al loro posto, ma un'interruzione (es. mancanza di corrente) " +
                "durante l'operazione può danneggiarli: se sono importanti fai prima un backup.", "Ridimensiona", false))
                return;

            await RunAndRefreshAsync("Ridimensionamento…", () => App.Disks.ResizePartition(d.Number, p.PartitionNumber, target));
        }

        [RelayCommand]
        private async Task ChangeLetter()
        {
            if (!Guard(true)) return;
            var d = Disk!;
            var p = SelectedPartition!.Partition;

            var input = Dialogs.Input("Lettera di unità", "Nuova lettera (vuoto per rimuoverla):", p.DriveLetter?.ToString() ?? "");
            if (input == null) return;
            // Only the first non-space character is kept, upper-cased, so "e:" gives 'E'; blank
            // input passes null to remove the letter.
            char? letter = input.Trim().Length == 0 ? null : char.ToUpperInvariant(input.Trim()[0]);

            await RunAndRefreshAsync("Cambio lettera…", () => App.Disks.SetDriveLetter(d.Number, p.PartitionNumber, letter));
        }

        [RelayCommand]
        private async Task SetLabel()
        {
            if (!Guard(true)) return;
            var d = Disk!;
            var p = SelectedPartition!.Partition;
            var input = Dialogs.Input("Etichetta del volume", "Nuova etichetta:", p.Volume?.Label ?? "");
            if (input == null) return;
            // The label is trimmed, and an empty result is passed as is.
            await RunAndRefreshAsync("Cambio etichetta…", () => App.Disks.SetLabel(d.Number, p.PartitionNumber, input.Trim()));
        }

        [RelayCommand]
        private async Task SetActive()
        {
            if (!Guard(true)) return;
            var d = Disk!;
            var p = SelectedPartition!.Partition;
            if (!Dialogs.Confirm("Impostare la partizione come attiva?",
                $"Al prossimo avvio il PC cercherà il sistema nella partizione {p.PartitionNumber} del disco {d.Number}. " +
                "Se la partizione non contiene un sistema avviabile, il computer potrebbe non partire più (si risolve con Riparazione avvio).",
                "Imposta attiva", true)) return;
            // Only the plain confirmation above stands between the click and the change of boot
            // partition.
            await RunAndRefreshAsync("Impostazione partizione attiva…", () => App.Disks.SetActive(d.Number, p.PartitionNumber));
        }
    }
}
