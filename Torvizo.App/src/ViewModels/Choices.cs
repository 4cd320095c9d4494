/*
 * Provides a value-and-label pair for choice lists and a weekday option whose selection can change
 * and notifies bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Torvizo.App.ViewModels;

public sealed record Choice<T>(T Value, string Text);

public sealed partial class DayOption : ObservableObject
{
    /// <summary>
    /// Name is fixed from JobCardViewModel.DayName at construction; only IsSelected changes
    /// afterwards.
    /// </summary>
    public DayOption(DayOfWeek day, bool selected) { Day = day; Name = JobCardViewModel.DayName(day); IsSelected = selected; }
    public DayOfWeek Day { get; }
    public string Name { get; }
    [ObservableProperty] private bool _isSelected;
}
