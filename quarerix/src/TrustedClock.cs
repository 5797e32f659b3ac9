using System;

/// <summary>
/// The time the trial and key expiry are measured by (ClockProvider). It reads the local clock
/// and never answers earlier than it did before in this process, so a clock turned back while
/// the add-in runs does not give days back. Across runs, UsageCounter's LastSeen does that job.
/// </summary>
internal sealed class TrustedClock
{
    private DateTime latest = DateTime.MinValue;

    internal DateTime GetTrustedTime()
    {
        DateTime now = DateTime.Now;
        lock (this)
        {
            if (now < latest)
            {
                return latest;
            }
            latest = now;
            return now;
        }
    }
}
