/*
 * Keeps a list of job cards in step with the job store and runs the page's commands on the
 * selected card. When the store signals a change, the list is reloaded on the UI thread. Progress
 * events are sent to the card with the matching id, and completion events also reload the list.
 * Reload keeps existing cards where their id still exists, so the selection can be restored by id.
 * The edit, delete, run, duplicate and restore commands are enabled only while a card is selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Torvizo.App.Services;
using Torvizo.App.Views;
using Torvizo.Core.Backup;

namespace Torvizo.App.ViewModels
{
    public sealed partial class JobsViewModel : PageViewModel
    {
        private readonly MainViewModel _main;
        public ObservableCollection<JobCardViewModel> Jobs { get; } = new();
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(DeleteCommand),
            nameof(RunCommand), nameof(DuplicateCommand), nameof(RestoreCommand))]
        private JobCardViewModel? _selected;

        public JobsViewModel(MainViewModel main)
        {
            _main = main;
            // Reload changes the Jobs collection, so store changes are passed through OnUi before
            // it runs.
            App.Jobs.Changed += () => OnUi(Reload);
            App.JobProgress += (id, p) =>
            {
                // Progress for an id that has no card is ignored, because card stays null.
                var card = Jobs.FirstOrDefault(j => j.Id == id);
                card?.ApplyProgress(p);
            };
            App.JobCompleted += (_, _) => Reload();
            Reload();
        }

        public override string Title => "Backup";
        public override double MinPageHeight => 480;
        public override void OnShown() => Reload();

        private void Reload()
        {
            // The selected id is captured before the cards change so the same job can be
            // reselected afterwards; it is null when nothing is selected.
            var selectedId = Selected?.Id;
            // Rimuove le card dei job non più presenti.
            foreach (var gone in Jobs.Where(c => !App.Jobs.Jobs.Any(j => j.Id == c.Id)).ToList())
                Jobs.Remove(gone);
            // Cards that already exist are updated in place, keeping the same object, and ids
            // without a card get a new card appended.
            foreach (var j in App.Jobs.Jobs)
            {
                var card = Jobs.FirstOrDefault(c => c.Id == j.Id);
                if (card == null) Jobs.Add(new JobCardViewModel(j));
                else card.Update(j);
            }
            // If the selected job was deleted, nothing stays selected.
            Selected = Jobs.FirstOrDefault(j => j.Id == selectedId);
        }
        private bool HasSelection() => Selected != null;

        [RelayCommand]
        private void New()
        {
            // A new job starts with two exclude patterns and a daily schedule.
            var j = new BackupJob
            {
                ExcludePatterns = new() { "*.tmp", "Thumbs.db" },
                Schedule = new ScheduleSpec { Kind = ScheduleKind.Daily },
            };
            // Edit returns the saved job or null; the card is looked up by id, and Selected
            // becomes null if no card matches yet.
            var saved = JobEditorWindow.Edit(j, create: true);
            if (saved != null) { Selected = Jobs.FirstOrDefault(x => x.Id == saved.Id); }
        }

        [RelayCommand(CanExecute = nameof(HasSelection))]
        private void Edit()
        {
            // The job is fetched again by id, and a null result ends the command.
            var j = App.Jobs.Get(Selected!.Id);
            if (j == null) return;
            if (App.Engine.IsRunning(j.Id))
            { Dialogs.Info("Backup in corso", "Attendi la fine del backup prima di modificarlo."); return; }
            JobEditorWindow.Edit(j, create: false);   // Reload arriva dall'evento Jobs.Changed
        }

        [RelayCommand(CanExecute = nameof(HasSelection))]
        private void Duplicate()
        {
            var j = App.Jobs.Get(Selected!.Id); if (j == null) return;
            // The fetched job is turned into a copy with a new id, a suffixed name, a cleared
            // destination folder name and an empty case-insensitive source key set, then opened as
            // a new job.
            j.Id = Guid.NewGuid(); j.Name += " (copia)"; j.DestinationFolderName = ""; j.SourceKeys = new(StringComparer.OrdinalIgnoreCase);
            j.CreatedUtc = DateTime.UtcNow;
            JobEditorWindow.Edit(j, create: true);
        }

        [RelayCommand(CanExecute = nameof(HasSelection))]
        private void Delete()
        {
            var id = Selected!.Id;
            // Deletion is refused while the job runs, and otherwise it needs confirmation.
            if (App.Engine.IsRunning(id))
            { Dialogs.Info("Backup in corso", "Attendi la fine del backup prima di eliminarlo."); return; }
            if (!Dialogs.Confirm("Eliminare il backup?",
                "Il backup \"" + Selected.Name + "\" verrà rimosso dall'elenco. I dati già salvati sulla destinazione " +
                "NON vengono cancellati e restano ripristinabili da Ripristino → Apri cartella di backup.",
                "Elimina", destructive: true, "Annulla")) return;
            // Only the store entry is removed, and the card list then follows through the store's
            // change event.
            App.Jobs.Delete(id);
        }

        [RelayCommand(CanExecute = nameof(HasSelection))]
        private async Task Run()
        {
            var id = Selected!.Id;
            // The card is marked as running with queued text before the scheduler is awaited, so
            // the state shows at once.
            Selected!.IsRunning = true; Selected.ProgressText = "In coda…";
            await App.Scheduler.RunNowAsync(id);
        }

        [RelayCommand(CanExecute = nameof(HasSelection))]
        private void Restore() => _main.OpenRestore(Selected!.Id);
    }
}
