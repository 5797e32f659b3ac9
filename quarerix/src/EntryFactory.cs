internal static class EntryFactory
{
	internal static SyncSession CreateEntry(string pkgName, string entryKey, System.Collections.Generic.Dictionary<string, ConfigEntry2> paths, int limit, string sharedName)
	{
		return new SyncSession(pkgName, entryKey, paths, limit, sharedName);
	}
}
