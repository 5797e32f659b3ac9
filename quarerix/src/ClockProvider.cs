internal static class ClockProvider {
	private static TrustedClock clock;
	internal static global::System.DateTime GetCurrentTime() {
		VolumeInfo.ndn(Strings.dkd(-281458397));
		// Created lazily on first use without a lock, so two threads arriving first may each
		// construct a TrustedClock.
		if (clock == null) clock = new TrustedClock();
		VolumeInfo.ndn(Strings.dkd(-281458408));
		return clock.GetTrustedTime();
	}
}
