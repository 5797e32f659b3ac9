internal static class ExpiryGate {
    /// <summary>
    /// IsExpired reports true from this date onward, compared by calendar day in local time.
    /// </summary>
    internal static readonly System.DateTime ExpiryDate = new System.DateTime(2027, 12, 15);
    internal static bool IsExpired() {
        // The dev-debug setting bypasses expiry. If reading the settings throws, that failure is
        // swallowed and the date check still applies.
        try {
            if (quarerix.UserConfig.AppSettings.Instance.EnableDevDebug) {
                return false;
            }
        } catch {
        }
        return System.DateTime.Today >= ExpiryDate.Date;
    }
}
