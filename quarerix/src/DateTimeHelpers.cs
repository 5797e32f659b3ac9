using System;

internal static class DateTimeHelpers
{
    /// <summary>
    /// Days left of a trial of periodDays that began on firstSeen, counted in calendar days. When
    /// now lies before lastSeen (the clock was turned back) lastSeen counts as now. The answer
    /// stays between 0 and periodDays.
    /// </summary>
    internal static int RemainingDays(DateTime now, DateTime firstSeen, DateTime lastSeen, int periodDays)
    {
        DateTime effectiveNow = now < lastSeen ? lastSeen : now;
        int elapsed = (int)(effectiveNow.Date - firstSeen.Date).TotalDays;
        if (elapsed < 0)
        {
            elapsed = 0;
        }
        return Math.Max(0, Math.Min(periodDays, periodDays - elapsed));
    }
}
