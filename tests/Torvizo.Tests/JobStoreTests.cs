using Torvizo.Core.Backup;
using Torvizo.Core.Common;

namespace Torvizo.Tests;

public class JobStoreTests
{
    private static BackupJob Job(string name = "Documenti") => new()
    {
        Name = name, Sources = ["/tmp/src"], Destination = new DestinationSpec { Path = "/tmp/dst" },
    };

    [Fact]
    public void SavedJobIsReadBack_GetIsACopy_DeleteKeepsHistory()
    {
        using var tmp = new TempDir();
        var store = new JobStore(new AppPaths(tmp.Path));
        var job = Job();
        store.Save(job);
        Assert.Null(store.GetState(job.Id).LastOutcome);
        store.AddRun(new RunRecord { JobId = job.Id, StartedUtc = DateTime.UtcNow, FinishedUtc = DateTime.UtcNow, Outcome = RunOutcome.Success, Message = "ok" });

        var copy = store.Get(job.Id)!;
        copy.Name = "Cambiato";
        Assert.Equal("Documenti", store.Get(job.Id)!.Name);

        var reopened = new JobStore(new AppPaths(tmp.Path));
        Assert.Equal("Documenti", Assert.Single(reopened.Jobs).Name);
        Assert.Equal(RunOutcome.Success, reopened.GetState(job.Id).LastOutcome);
        Assert.NotNull(reopened.GetState(job.Id).LastSuccessUtc);

        reopened.Delete(job.Id);
        Assert.Empty(new JobStore(new AppPaths(tmp.Path)).Jobs);
        Assert.Equal(job.Id, Assert.Single(new JobStore(new AppPaths(tmp.Path)).History).JobId);
    }

    [Fact]
    public void ValidateRefusesWhatTheEditorRelyOn()
    {
        Assert.Throws<ArgumentException>(() => JobStore.Validate(Job("  ")));
        var noSource = Job(); noSource.Sources.Clear();
        Assert.Throws<ArgumentException>(() => JobStore.Validate(noSource));
        var noPath = Job(); noPath.Destination.Path = "";
        Assert.Throws<ArgumentException>(() => JobStore.Validate(noPath));
        var noVolume = Job(); noVolume.Destination = new DestinationSpec { Kind = DestinationKind.External, Path = "Backup" };
        Assert.Throws<ArgumentException>(() => JobStore.Validate(noVolume));
        var noHost = Job(); noHost.Destination = new DestinationSpec { Kind = DestinationKind.Remote };
        Assert.Throws<ArgumentException>(() => JobStore.Validate(noHost));

        var noPassword = Job(); noPassword.Mode = BackupMode.Full; noPassword.Archive.Encrypt = true;
        Assert.Throws<ArgumentException>(() => JobStore.Validate(noPassword));
        var sync = Job(); sync.Mode = BackupMode.Sync; sync.Sources.Add("/tmp");
        Assert.Throws<ArgumentException>(() => JobStore.Validate(sync));
        sync.Sources = [typeof(JobStore).Assembly.Location];
        Assert.Throws<ArgumentException>(() => JobStore.Validate(sync));

        var image = Job(); image.Mode = BackupMode.DiskImage; image.Sources.Clear();
        JobStore.Validate(image);
    }

    [Fact]
    public void NextOccurrence_DailyWeeklyInterval_AndMissedRunsInThePast()
    {
        var from = new DateTime(2026, 12, 9, 21, 0, 0); // mercoledì
        var daily = new ScheduleSpec { Kind = ScheduleKind.Daily, Time = new TimeOnly(20, 0) };
        Assert.Equal(new DateTime(2026, 12, 10, 20, 0, 0), ScheduleCalculator.NextOccurrence(daily, from));
        Assert.Equal(new DateTime(2026, 12, 9, 20, 0, 0), ScheduleCalculator.NextOccurrence(daily, from.AddHours(-2)));

        var weekly = new ScheduleSpec { Kind = ScheduleKind.Weekly, Time = new TimeOnly(8, 30), Days = [DayOfWeek.Monday] };
        Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), ScheduleCalculator.NextOccurrence(weekly, from));

        var interval = new ScheduleSpec { Kind = ScheduleKind.Interval, IntervalMinutes = 90 };
        Assert.Equal(from.AddMinutes(90), ScheduleCalculator.NextOccurrence(interval, from));

        Assert.True(ScheduleCalculator.NextOccurrence(daily, DateTime.Now.AddDays(-3)) < DateTime.Now);
        Assert.Null(ScheduleCalculator.NextOccurrence(new ScheduleSpec { Kind = ScheduleKind.AtLogon }, from));
    }
}
