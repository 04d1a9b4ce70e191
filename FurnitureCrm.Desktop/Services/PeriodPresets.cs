/*
 * Turns the period names in Names into yyyy-MM-dd date bounds relative to today. Range gives the
 * period itself, with the current periods ending today. PreviousRange gives a comparable earlier
 * span with a caption, or null when the period has no comparison.
 */
namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Общие диапазоны периодов.
/// </summary>
public static class PeriodPresets
{
    public static readonly IReadOnlyList<string> Names = new[]
    {
        "Этот месяц", "Прошлый месяц", "Последние 30 дней",
        "Этот квартал", "Этот год", "Всё время"
    };

    /// <summary>
    /// Предыдущий период для сравнения: те же дни прошлого месяца /
    /// квартала / года; для «Прошлый месяц» — целый месяц до него.
    /// Для остальных периодов — null, сравнения нет.
    /// </summary>
    public static (string From, string To, string Caption)? PreviousRange(string name)
    {
        var today = DateTime.Today;
        const string f = "yyyy-MM-dd";
        switch (name)
        {
            case "Этот месяц":
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var prevMonthStart = monthStart.AddMonths(-1);
                // The day is capped at the previous month's length: on 31 March the range is 1 to
                // 28 February, or 29 in a leap year.
                var prevMonthEnd = new DateTime(prevMonthStart.Year, prevMonthStart.Month,
                    Math.Min(today.Day, DateTime.DaysInMonth(prevMonthStart.Year, prevMonthStart.Month)));
                return (prevMonthStart.ToString(f), prevMonthEnd.ToString(f), "те же дни предыдущего месяца");
            case "Прошлый месяц":
                var currentMonthStart = new DateTime(today.Year, today.Month, 1);
                // Goes two months back from the current month start, then one month on minus a
                // day: on 15 May this gives 1 to 31 March.
                var before = currentMonthStart.AddMonths(-2);
                var end = before.AddMonths(1).AddDays(-1);
                return (before.ToString(f), end.ToString(f), "месяц до него");
            case "Этот квартал":
                // Integer division maps a month to its quarter's first month; for May, (5-1)/3*3+1
                // = 4, so April.
                var qStart = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
                var prevQStart = qStart.AddMonths(-3);
                var elapsed = today - qStart;
                var prevQSamePoint = prevQStart.AddDays(elapsed.Days);
                var prevQEnd = qStart.AddDays(-1);
                // The same offset can overrun the shorter previous quarter: on 30 September, 91
                // days have passed since 1 July, and 1 April plus 91 days is 1 July, so the end is
                // clamped to 30 June.
                var to = prevQSamePoint > prevQEnd ? prevQEnd : prevQSamePoint;
                return (prevQStart.ToString(f), to.ToString(f), "те же дни предыдущего квартала");
            case "Этот год":
                var prevYearStart = new DateTime(today.Year - 1, 1, 1);
                var prevYearEnd = prevYearStart.AddDays(today.DayOfYear - 1);
                var lastDayOfPrevYear = new DateTime(today.Year - 1, 12, 31);
                // On 31 December of a leap year DayOfYear is 366, which would reach past the
                // previous year, so the end is capped at that year's 31 December.
                if (prevYearEnd > lastDayOfPrevYear) prevYearEnd = lastDayOfPrevYear;
                return (prevYearStart.ToString(f), prevYearEnd.ToString(f), "те же дни прошлого года");
            default: return null;
        }
    }

    /// <summary>Диапазон (From, To) в формате yyyy-MM-dd для названия; (null, null) = без ограничения.</summary>
    public static (string From, string To) Range(string name)
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        const string f = "yyyy-MM-dd";
        // The 30-day span starts 29 days back so today counts as the 30th day. Any other name,
        // including «Всё время», yields (null, null), meaning no bound.
        return name switch
        {
            "Этот месяц" => (monthStart.ToString(f), today.ToString(f)),
            "Прошлый месяц" => (monthStart.AddMonths(-1).ToString(f), monthStart.AddDays(-1).ToString(f)),
            "Последние 30 дней" => (today.AddDays(-29).ToString(f), today.ToString(f)),
            "Этот квартал" => (new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1).ToString(f), today.ToString(f)),
            "Этот год" => (new DateTime(today.Year, 1, 1).ToString(f), today.ToString(f)),
            _ => (null!, null!)
        };
    }
}
