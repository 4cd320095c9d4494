/*
 * Adapts phone data into display rows: DeviceRow turns a paired device's UTC dates into local
 * day/month/year text, and UsbCategoryRow pairs a category with a selection flag that starts true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Torvizo.Phone;

namespace Torvizo.App.ViewModels;

public sealed record DeviceRow(PairedDevice Device)
{
    public string Name => Device.Name;
    public string Model => Device.Model;
    public string Paired => Device.PairedUtc.ToLocalTime().ToString("dd/MM/yyyy");
    /// <summary>
    /// With no recorded backup, the text falls back to "Mai".
    /// </summary>
    public string LastBackup => Device.LastBackupUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Mai";
    public string Summary => Device.LastBackupSummary ?? "";
}

public sealed partial class UsbCategoryRow : ObservableObject
{
    public UsbCategoryRow(PhoneCategory category, string label) { Category = category; Label = label; _isSelected = true; }
    public PhoneCategory Category { get; }
    public string Label { get; }
    [ObservableProperty] private bool _isSelected;
}
