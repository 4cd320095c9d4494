namespace Torvizo.Core.Backup;

public static class ScheduleCalculator
{
    /// <summary>
    /// La prima esecuzione prevista dopo fromLocal (l'ultimo tentativo, o la creazione): un
    /// risultato già passato è un'esecuzione persa. Null per i tipi senza orario.
    /// </summary>
    public static DateTime? NextOccurrence(ScheduleSpec s, DateTime fromLocal)
    {
        switch (s.Kind)
        {
            case ScheduleKind.Interval:
                return fromLocal.AddMinutes(Math.Max(1, s.IntervalMinutes));
            case ScheduleKind.Daily:
            case ScheduleKind.Weekly:
                if (s.Kind == ScheduleKind.Weekly && s.Days.Count == 0) return null;
                for (var day = fromLocal.Date; day <= fromLocal.Date.AddDays(7); day = day.AddDays(1))
                {
                    var at = day + s.Time.ToTimeSpan();
                    if (at > fromLocal && (s.Kind == ScheduleKind.Daily || s.Days.Contains(day.DayOfWeek))) return at;
                }
                return null;
            default:
                return null;
        }
    }
}
