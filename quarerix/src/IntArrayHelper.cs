internal static class IntArrayHelper {
	public static bool ArraysEqual(global::System.Int32[] first, global::System.Int32[] second) {
		if (first == second) return true;
		if (first == null || second == null) return false;
		if (first.Length != second.Length) return false;
		for (int i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
		return true;
	}
}
