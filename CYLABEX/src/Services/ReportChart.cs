namespace CYLABEX.Services;

/// <summary>One bar of a report chart.</summary>
public sealed record ChartBar(string Label, decimal Amount);

/// <summary>Pure data shaping for the report charts, kept separate from WPF.</summary>
public static class ReportChart
{
    /// <summary>Hours the chart always covers, whatever the real sales were.</summary>
    public const int DayStartHour = 8, DayEndHour = 23;
    /// <summary>
    /// The bar count is capped at this many days.
    /// </summary>
    public const int MaxDays = 62;

    /// <summary>Hour-by-hour totals, always covering <c>08:00</c> to <c>23:00</c>.</summary>
    public static IReadOnlyList<ChartBar> ByHour(IEnumerable<(DateTime When, decimal Amount)> rows)
    {
        var all = rows.ToList();
        // The hour range only grows past 08–23 to take in sales outside it, e.g. a sale at 06:10
        // starts the chart at 06.
        int first = all.Count == 0 ? DayStartHour : Math.Min(DayStartHour, all.Min(x => x.When.Hour));
        int last = all.Count == 0 ? DayEndHour : Math.Max(DayEndHour, all.Max(x => x.When.Hour));
        // Only the hour is grouped, so sales from different dates at the same hour add into one
        // bar.
        var sums = all.GroupBy(x => x.When.Hour).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        return Enumerable.Range(first, last - first + 1)
            .Select(h => new ChartBar($"{h:00}", sums.GetValueOrDefault(h)))
            .ToList();
    }

    /// <summary>Day-by-day totals for a range. Every day gets a bar even when nothing sold.</summary>
    public static IReadOnlyList<ChartBar> ByDay(IEnumerable<(DateTime When, decimal Amount)> rows,
        DateTime from, DateTime toExclusive)
    {
        var start = from.Date;
        // Empty or reversed ranges still give one bar, e.g. from the 1st to the 8th exclusive
        // gives 7 bars.
        int days = Math.Clamp((toExclusive.Date - start).Days, 1, MaxDays);
        // Rows on dates outside the range are grouped but never read.
        var sums = rows.GroupBy(x => x.When.Date).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        return Enumerable.Range(0, days)
            .Select(i => start.AddDays(i))
            .Select(d => new ChartBar(d.ToString("dd.MM"), sums.GetValueOrDefault(d)))
            .ToList();
    }

    /// <summary>The tallest bar, or null when there is nothing to show.</summary>
    public static ChartBar? Peak(IReadOnlyList<ChartBar> bars)
        => bars.Where(b => b.Amount > 0).OrderByDescending(b => b.Amount).FirstOrDefault();
}
