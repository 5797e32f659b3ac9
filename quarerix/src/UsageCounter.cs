internal sealed class UsageCounter {
	internal global::System.Collections.Generic.Dictionary<global::System.String, ConfigEntry2> Tokens;
	internal global::System.Int32 PeriodDays;
	internal global::System.DateTime FirstSeen;
	internal global::System.DateTime LastSeen;
	internal global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32> Counts;
	public UsageCounter(global::System.Collections.Generic.Dictionary<global::System.String, ConfigEntry2> tokens, global::System.Int32 periodDays, global::System.DateTime firstSeen) {
		Tokens = tokens;
		PeriodDays = periodDays;
		FirstSeen = firstSeen;
		LastSeen = firstSeen;
		Counts = new global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>();
	}

	internal void SetLastSeen(global::System.DateTime value) {
		// Ignores the default value and anything on or before 1 January 2000, so an unset or reset
		// clock cannot overwrite LastSeen. A later but earlier-than-current date is still
		// accepted.
		if (value != default(global::System.DateTime) && value > new global::System.DateTime(2000, 1, 1)) {
			LastSeen = value;
		}
	}

	/// <summary>
	/// Each key in the argument overwrites the stored count rather than adding to it. Keys absent
	/// from the argument keep their counts, and null is ignored.
	/// </summary>
	internal void MergeCounts(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32> counts) {
		if (counts != null) {
			foreach (var pair in counts) {
				Counts[pair.Key] = pair.Value;
			}
		}
	}

	/// <summary>
	/// Returns a copy, so callers cannot change Counts through it.
	/// </summary>
	internal global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32> CloneCounts() {
		return new global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>(Counts);
	}

	internal global::System.Int32 GetCount(global::System.String key) {
		if (!Counts.ContainsKey(key)) return 0;
		return Counts[key];
	}

	internal void Increment(global::System.String key) {
		if (!Counts.ContainsKey(key)) {
			Counts[key] = 0;
		}

		Counts[key]++;
	}

	internal global::System.Int32 GetRemainingDays() {
		// The current time comes from the trusted clock, not the local system clock.
		return DateTimeHelpers.RemainingDays(ClockProvider.GetCurrentTime(), FirstSeen, LastSeen, PeriodDays);
	}

	internal global::System.Boolean IsExpired() {
		// Zero remaining days already counts as expired.
		return GetRemainingDays() <= 0;
	}
}
