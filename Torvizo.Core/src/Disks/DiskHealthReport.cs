namespace Torvizo.Core.Disks;

public enum HealthState { Unknown, Healthy, Warning, Unhealthy }

public sealed class DiskHealthReport
{
    public HealthState Health { get; init; }
    public string MediaType { get; init; } = "";
    public string OperationalStatus { get; init; } = "";
    public bool? SmartPredictsFailure { get; init; }
    public int? TemperatureC { get; init; }
    public int? WearPercent { get; init; }
    public long? PowerOnHours { get; init; }
    public long? ReadErrorsUncorrected { get; init; }
    public long? WriteErrorsUncorrected { get; init; }
    public List<string> Notes { get; init; } = [];
}
