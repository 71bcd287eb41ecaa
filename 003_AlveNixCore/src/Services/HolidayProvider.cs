/*
 * Answers holiday questions from a fixed, in-memory table of named dates covering 2025 and 2026.
 * Every method compares by calendar day only, so a time of day on the input never matters. Dates
 * outside the table are never holidays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveNix.Core.Services;

public static class HolidayProvider
{
    /// <summary>
    /// Keys are midnight dates, so lookups must go through the Date property. Adding a duplicate
    /// date here would throw while the class initializes.
    /// </summary>
    private static readonly Dictionary<DateTime, string> _holidays = new()
    {
        // India Gazetted Holidays 2025
        { new(2025, 1, 26), "Republic Day" },
        { new(2025, 3, 14), "Holi" },
        { new(2025, 3, 31), "Eid ul-Fitr" },
        { new(2025, 4, 6), "Ram Navami" },
        { new(2025, 4, 10), "Mahavir Jayanti" },
        { new(2025, 4, 14), "Dr. Ambedkar Jayanti" },
        { new(2025, 4, 18), "Good Friday" },
        { new(2025, 5, 1), "May Day" },
        { new(2025, 5, 12), "Buddha Purnima" },
        { new(2025, 6, 7), "Eid ul-Adha" },
        { new(2025, 7, 6), "Muharram" },
        { new(2025, 8, 15), "Independence Day" },
        { new(2025, 8, 16), "Janmashtami" },
        { new(2025, 9, 5), "Milad-un-Nabi" },
        { new(2025, 10, 2), "Gandhi Jayanti" },
        { new(2025, 10, 20), "Dussehra" },
        { new(2025, 10, 21), "Diwali" },
        { new(2025, 10, 23), "Govardhan Puja" },
        { new(2025, 11, 5), "Guru Nanak Jayanti" },
        { new(2025, 12, 25), "Christmas" },

        // India Gazetted Holidays 2026
        { new(2026, 1, 26), "Republic Day" },
        { new(2026, 3, 4), "Holi" },
        { new(2026, 3, 20), "Eid ul-Fitr" },
        { new(2026, 3, 28), "Ram Navami" },
        { new(2026, 3, 31), "Mahavir Jayanti" },
        { new(2026, 4, 3), "Good Friday" },
        { new(2026, 4, 14), "Dr. Ambedkar Jayanti" },
        { new(2026, 5, 1), "May Day" },
        { new(2026, 5, 20), "Buddha Purnima" },
        { new(2026, 5, 27), "Eid ul-Adha" },
        { new(2026, 6, 26), "Muharram" },
        { new(2026, 8, 15), "Independence Day" },
        { new(2026, 8, 25), "Milad-un-Nabi" },
        { new(2026, 9, 4), "Janmashtami" },
        { new(2026, 10, 2), "Gandhi Jayanti" },
        { new(2026, 10, 9), "Dussehra" },
        { new(2026, 10, 29), "Diwali" },
        { new(2026, 10, 31), "Govardhan Puja" },
        { new(2026, 11, 14), "Guru Nanak Jayanti" },
        { new(2026, 12, 25), "Christmas" },
    };

    /// <summary>
    /// When the day is not in the table, this returns false and holidayName is left null.
    /// </summary>
    public static bool IsHoliday(DateTime date, out string holidayName)
        => _holidays.TryGetValue(date.Date, out holidayName!);

    /// <summary>
    /// Returns null for a non-holiday. For example, 2025-08-15 at 14:30 returns Independence Day.
    /// </summary>
    public static string? GetHolidayName(DateTime date)
        => _holidays.TryGetValue(date.Date, out var name) ? name : null;

    /// <summary>
    /// Both ends are inclusive by day. Start 2025-10-20 18:00 with end 2025-10-21 00:00 gives
    /// Dussehra and then Diwali. If start is later than end, the list is empty. The sort is needed
    /// because dictionary enumeration order is not guaranteed.
    /// </summary>
    public static IReadOnlyList<(DateTime Date, string Name)> GetHolidaysInRange(DateTime start, DateTime end)
        => _holidays
            .Where(kv => kv.Key.Date >= start.Date && kv.Key.Date <= end.Date)
            .Select(kv => (kv.Key, kv.Value))
            .OrderBy(h => h.Item1)
            .ToList();
}
