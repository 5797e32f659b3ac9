global using StringTable = Strings;
using System.Globalization;

// The hidden-string table. The code names it Strings.Get, Strings.dkd, StringTable.Get and
// StringTable.dkd: one table under four names, so StringTable is an alias of this class and dkd
// calls Get. It decodes nothing and holds no text: each id answers with its own decimal text,
// so a key written and read under the same id stays the same.
internal static class Strings
{
	internal static string Get(int id)
	{
		return id.ToString(CultureInfo.InvariantCulture);
	}

	internal static string dkd(int id)
	{
		return Get(id);
	}
}
