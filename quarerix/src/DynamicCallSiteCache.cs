/*
 * Holds CacheEntry objects in two static maps, one keyed by native handle and one by normalized
 * path, and reads tabular data from a late-bound object model through dynamic call sites. FlushAll
 * releases every entry in both maps, while RemoveEntry releases one entry found by path.
 * BuildDescriptor resolves a range expression into a chain of late-bound objects starting from the
 * entry's Application and collects the range's size plus up to 200 by 100 cell values into a
 * dictionary. TryParseSpec splits the same kind of expression into a sheet part and an address
 * part without touching any object. Every call site lives in a static field of the nested
 * SetMemberSites or DynamicSites classes, is created on first use and is reused afterwards.
 */
using System;
using System.Diagnostics;

internal sealed partial class DynamicCallSiteCache {
	/// <summary>
	/// Logs the counts of both maps before clearing and the elapsed time afterwards. Each entry is
	/// passed to ReleaseEntry before its map is cleared.
	/// </summary>
	public static void FlushAll() {
		LogWriter.LogMessage(string.Format(Strings.dkd(-281373763), (object) DynamicCallSiteCache.EntriesByHandle.Count, (object) DynamicCallSiteCache.EntriesByKey.Count));
		// The stopwatch starts after the count message is written, so the logged time covers only
		// releasing and clearing the two maps.
		Stopwatch stopwatch = Stopwatch.StartNew();
		// The handle map is released and cleared completely before the key map is processed. If an
		// exception escapes ReleaseEntry, the rest of the method does not run and both maps keep
		// their remaining entries.
		foreach (System.Collections.Generic.KeyValuePair<nint, DynamicCallSiteCache.CacheEntry> keyValuePair in DynamicCallSiteCache.EntriesByHandle) {
			DynamicCallSiteCache.ReleaseEntry(keyValuePair.Value);
		}
		DynamicCallSiteCache.EntriesByHandle.Clear();
		foreach (System.Collections.Generic.KeyValuePair<string, DynamicCallSiteCache.CacheEntry> keyValuePair2 in DynamicCallSiteCache.EntriesByKey) {
			DynamicCallSiteCache.ReleaseEntry(keyValuePair2.Value);
		}
		DynamicCallSiteCache.EntriesByKey.Clear();
		stopwatch.Stop();
		// ElapsedMilliseconds is a whole number of milliseconds, so a flush shorter than one
		// millisecond is logged as 0.
		LogWriter.LogMessage(string.Format(Strings.dkd(-281373912), stopwatch.ElapsedMilliseconds));
	}
	/// <summary>
	/// Only the key map is searched, using the normalized form of path, so the lookup must use the
	/// same normalization that was used when the entry was stored. Blank input returns at once, and
	/// any failure in normalization or in ReleaseEntry is swallowed.
	/// </summary>
	internal static void RemoveEntry(string path) {
		if (string.IsNullOrEmpty(path)) {
			return;
		}
		try {
			// Normalization runs inside the try, so a path that PathResolver rejects is ignored
			// silently, as the summary states.
			string key = PathResolver.NormalizePath(path);
			DynamicCallSiteCache.CacheEntry entry;
			// ReleaseEntry runs only when this call removed the key. A path that is not cached, or
			// was already removed, does nothing, and the handle map is never checked here.
			if (DynamicCallSiteCache.EntriesByKey.TryRemove(key, out entry)) {
				DynamicCallSiteCache.ReleaseEntry(entry);
			}
		} catch (Exception) {
		}
	}
	/// <summary>
	/// Assigns the constant false to a member of v, where the member name comes from Strings.dkd,
	/// through a SetMember call site. If v is null, lacks the member or rejects the value, the
	/// exception is swallowed and nothing is reported.
	/// </summary>
	internal static void AssignMember(object v) {
		try {
			// The null check builds the call site once and caches it in SetMemberSites.fop, so
			// later calls go straight to Target. Two threads arriving first could each build a
			// site, and the last assignment is the one kept.
			if (DynamicCallSiteCache.SetMemberSites.fop == null) {
				DynamicCallSiteCache.SetMemberSites.fop = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, bool, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.SetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281374011), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType | Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.Constant, null) }));
			}
			// The second argument is flagged as a compile-time constant bool, so the binder sees
			// the literal false rather than a boxed object.
			DynamicCallSiteCache.SetMemberSites.fop.Target(DynamicCallSiteCache.SetMemberSites.fop, v, false);
		} catch {
		}
	}
	/// <summary>
	/// Returns a dictionary describing the range: two late-bound values taken from the resolved
	/// objects, the full row and column counts, the capped counts, a flag showing whether capping
	/// happened, and a list of rows of cell values. Errors found after the argument checks are
	/// rethrown as InvalidOperationException that wraps the original exception.
	/// </summary>
	public static System.Collections.Generic.Dictionary<string, object> BuildDescriptor(DynamicCallSiteCache.CacheEntry excel, string range) {
		// These two sites evaluate the dynamic expression excel?.Application == null and then test
		// it for truth, so the null comparison follows the runtime type's own equality rules.
		if (DynamicCallSiteCache.DynamicSites.ent == null) {
			DynamicCallSiteCache.DynamicSites.ent = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, bool>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, System.Linq.Expressions.ExpressionType.IsTrue, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
		}
		Func<System.Runtime.CompilerServices.CallSite, object, bool> target = DynamicCallSiteCache.DynamicSites.ent.Target;
		System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, bool>> isTrueSite = DynamicCallSiteCache.DynamicSites.ent;
		if (DynamicCallSiteCache.DynamicSites.ens == null) {
			DynamicCallSiteCache.DynamicSites.ens = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.BinaryOperation(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, System.Linq.Expressions.ExpressionType.Equal, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.Constant, null) }));
		}
		Func<System.Runtime.CompilerServices.CallSite, object, object, object> target2 = DynamicCallSiteCache.DynamicSites.ens.Target;
		System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object, object>> equalSite = DynamicCallSiteCache.DynamicSites.ens;
		System.Collections.Generic.Dictionary<string, object> dictionary;
		string text;
		object obj;
		string text2;
		string item;
		object obj2;
		object obj3;
		int num;
		int num2;
		int num3;
		int num4;
		System.Collections.Generic.List<object> list;
		// A null excel becomes null for the comparison, so a missing entry and an entry whose
		// Application compares equal to null both raise the same InvalidOperationException, before
		// the try block and without wrapping.
		if (target(isTrueSite, target2(equalSite, (excel != null) ? excel.Application : null, null))) {
			throw new InvalidOperationException(Strings.dkd(-281384033));
		}
		// A null, empty or whitespace range throws ArgumentException. This check also comes before
		// the try block, so its message is not prefixed.
		if (string.IsNullOrWhiteSpace(range)) {
			throw new ArgumentException(Strings.dkd(-281374043), Strings.dkd(-281374052));
		}
		dictionary = new System.Collections.Generic.Dictionary<string, object>();
		try {
			text2 = null;
			item = null;
			// text3 starts as the whole range and is replaced by the address part only when the
			// range has a sheet prefix. It is later used as the index into the range member.
			string text3 = range;
			if (range.Contains(Strings.dkd(-281374077))) {
				// Split with a count of 2 cuts only at the first '!', so any later '!' stays in
				// the address. If this branch runs for " 'Data'!A1:B2 ", text becomes Data after
				// the quotes are trimmed and text3 becomes A1:B2.
				string[] array = range.Split(new char[] { '!' }, 2);
				text = array[0].Trim().Trim(new char[] { '\'', '"' });
				text3 = array[1].Trim();
				// When the prefix starts with the leading marker and contains the separator, the
				// prefix is read as two names. text2 takes the characters from index 1 up to the
				// separator, which drops the first character. item takes everything after the
				// single character at the separator index. For a separator at index 5, text2 is
				// characters 1 to 4 and item starts at index 6.
				if (text.StartsWith(Strings.dkd(-281335809)) && text.Contains(Strings.dkd(-281374069))) {
					int num5 = text.IndexOf(Strings.dkd(-281374069));
					text2 = text.Substring(1, num5 - 1);
					item = text.Substring(num5 + 1);
				} else {
					// A plain prefix names only the item, so text2 stays null and the lookup below
					// starts from the Application's own default member instead of an indexed
					// collection.
					item = text;
				}
			}
			// excel is known to be non-null here because the null case already threw above.
			object application = excel.Application;
			obj = null;
			obj2 = null;
			// With text2 present, obj is Application.<member>[text2]. Any failure in that lookup
			// is swallowed and leaves obj null, and the dynamic null check that follows turns that
			// null into an InvalidOperationException that names text2.
			if (!string.IsNullOrEmpty(text2)) {
				try {
					if (DynamicCallSiteCache.DynamicSites.env == null) {
						DynamicCallSiteCache.DynamicSites.env = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, string, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetIndex(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null) }));
					}
					if (DynamicCallSiteCache.DynamicSites.enu == null) {
						DynamicCallSiteCache.DynamicSites.enu = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultIndexed, Strings.dkd(-281296735), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
					}
					obj = DynamicCallSiteCache.DynamicSites.env.Target(DynamicCallSiteCache.DynamicSites.env, DynamicCallSiteCache.DynamicSites.enu.Target(DynamicCallSiteCache.DynamicSites.enu, application), text2);
				} catch {
				}
				if (DynamicCallSiteCache.DynamicSites.enx == null) {
					DynamicCallSiteCache.DynamicSites.enx = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, bool>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, System.Linq.Expressions.ExpressionType.IsTrue, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
				}
				if (DynamicCallSiteCache.DynamicSites.enw == null) {
					DynamicCallSiteCache.DynamicSites.enw = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.BinaryOperation(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, System.Linq.Expressions.ExpressionType.Equal, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.Constant, null) }));
				}
				if (DynamicCallSiteCache.DynamicSites.enx.Target(DynamicCallSiteCache.DynamicSites.enx, DynamicCallSiteCache.DynamicSites.enw.Target(DynamicCallSiteCache.DynamicSites.enw, obj, null))) {
					// This exception is thrown inside the outer try, so it reaches the caller
					// wrapped by the catch at the end, with the prefix message added.
					throw new InvalidOperationException(Strings.dkd(-281374093) + text2 + Strings.dkd(-281374122));
				}
			} else {
				if (DynamicCallSiteCache.DynamicSites.eny == null) {
					DynamicCallSiteCache.DynamicSites.eny = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281401454), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
				}
				// Without text2, obj is read as a plain member of application, with no index.
				obj = DynamicCallSiteCache.DynamicSites.eny.Target(DynamicCallSiteCache.DynamicSites.eny, application);
			}
			// With an item name, obj2 is the element of obj's indexed member selected by that
			// name. Without one, obj2 is a plain member of obj. In both cases a failure escapes to
			// the outer catch.
			if (!string.IsNullOrEmpty(item)) {
				if (DynamicCallSiteCache.DynamicSites.eoa == null) {
					DynamicCallSiteCache.DynamicSites.eoa = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, string, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetIndex(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null) }));
				}
				if (DynamicCallSiteCache.DynamicSites.enz == null) {
					DynamicCallSiteCache.DynamicSites.enz = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultIndexed, Strings.dkd(-281384582), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
				}
				obj2 = DynamicCallSiteCache.DynamicSites.eoa.Target(DynamicCallSiteCache.DynamicSites.eoa, DynamicCallSiteCache.DynamicSites.enz.Target(DynamicCallSiteCache.DynamicSites.enz, obj), item);
			} else {
				if (DynamicCallSiteCache.DynamicSites.eob == null) {
					DynamicCallSiteCache.DynamicSites.eob = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281384076), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
				}
				obj2 = DynamicCallSiteCache.DynamicSites.eob.Target(DynamicCallSiteCache.DynamicSites.eob, obj);
			}
			if (DynamicCallSiteCache.DynamicSites.eod == null) {
				DynamicCallSiteCache.DynamicSites.eod = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, string, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetIndex(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null) }));
			}
			if (DynamicCallSiteCache.DynamicSites.eoc == null) {
				DynamicCallSiteCache.DynamicSites.eoc = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultIndexed, Strings.dkd(-281373262), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			}
			// obj3 is the object at the address text3 on obj2. It is the source for the counts,
			// the descriptor values and every cell read below.
			obj3 = DynamicCallSiteCache.DynamicSites.eod.Target(DynamicCallSiteCache.DynamicSites.eod, DynamicCallSiteCache.DynamicSites.eoc.Target(DynamicCallSiteCache.DynamicSites.eoc, obj2), text3);
			if (DynamicCallSiteCache.DynamicSites.eog == null) {
				DynamicCallSiteCache.DynamicSites.eog = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, int>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.Convert(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(int), typeof(DynamicCallSiteCache)));
			}
			if (DynamicCallSiteCache.DynamicSites.eof == null) {
				DynamicCallSiteCache.DynamicSites.eof = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281345349), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			}
			if (DynamicCallSiteCache.DynamicSites.eoe == null) {
				DynamicCallSiteCache.DynamicSites.eoe = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281384110), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			}
			// num and num2 are each read through two member hops from obj3 and then converted to
			// int by the binder. The last hop uses the same member name for both. A value that
			// cannot be converted throws into the outer catch.
			num = DynamicCallSiteCache.DynamicSites.eog.Target(DynamicCallSiteCache.DynamicSites.eog, DynamicCallSiteCache.DynamicSites.eof.Target(DynamicCallSiteCache.DynamicSites.eof, DynamicCallSiteCache.DynamicSites.eoe.Target(DynamicCallSiteCache.DynamicSites.eoe, obj3)));
			if (DynamicCallSiteCache.DynamicSites.eoj == null) {
				DynamicCallSiteCache.DynamicSites.eoj = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, int>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.Convert(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(int), typeof(DynamicCallSiteCache)));
			}
			if (DynamicCallSiteCache.DynamicSites.eoi == null) {
				DynamicCallSiteCache.DynamicSites.eoi = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281345349), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			}
			if (DynamicCallSiteCache.DynamicSites.eoh == null) {
				DynamicCallSiteCache.DynamicSites.eoh = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281384103), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			}
			num2 = DynamicCallSiteCache.DynamicSites.eoj.Target(DynamicCallSiteCache.DynamicSites.eoj, DynamicCallSiteCache.DynamicSites.eoi.Target(DynamicCallSiteCache.DynamicSites.eoi, DynamicCallSiteCache.DynamicSites.eoh.Target(DynamicCallSiteCache.DynamicSites.eoh, obj3)));
			// The row count is capped at 200 and the column count at 100. For 350 rows and 40
			// columns, num3 is 200, num4 is 40 and the flag stored below is true.
			num3 = Math.Min(num, 200);
			num4 = Math.Min(num2, 100);
			if (DynamicCallSiteCache.DynamicSites.eok == null) {
				DynamicCallSiteCache.DynamicSites.eok = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281345224), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			}
			// Dictionary keys come from Strings.dkd, so callers must read them through the same
			// strings. This value is a member of obj2, and the next one is a member of obj3.
			dictionary[Strings.dkd(-281372961)] = DynamicCallSiteCache.DynamicSites.eok.Target(DynamicCallSiteCache.DynamicSites.eok, obj2);
			if (DynamicCallSiteCache.DynamicSites.eol == null) {
				DynamicCallSiteCache.DynamicSites.eol = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281338140), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			}
			dictionary[Strings.dkd(-281372977)] = DynamicCallSiteCache.DynamicSites.eol.Target(DynamicCallSiteCache.DynamicSites.eol, obj3);
			dictionary[Strings.dkd(-281374133)] = num;
			dictionary[Strings.dkd(-281374174)] = num2;
			dictionary[Strings.dkd(-281374184)] = num3;
			dictionary[Strings.dkd(-281374197)] = num4;
			// The flag is true exactly when at least one cap reduced a count. Counts of zero or
			// less leave it false and make both loops below run zero times, so the row list stays
			// empty.
			dictionary[Strings.dkd(-281371143)] = (num > 200 || num2 > 100);
			System.Collections.Generic.List<System.Collections.Generic.List<object>> list2 = new System.Collections.Generic.List<System.Collections.Generic.List<object>>();
			// Indices run from 1 up to and including the capped counts, so cell (i, j) is
			// requested with 1-based coordinates. At most 200 rows of 100 values are gathered.
			for (int i = 1; i <= num3; i++) {
				// A fresh list is created for each row. Each list is added to list2 only after its
				// inner loop finishes, so rows appear in index order.
				list = new System.Collections.Generic.List<object>();
				for (int j = 1; j <= num4; j++) {
					// Each cell is fetched as an indexed member of obj3 at (i, j) and then as a
					// member of that result, and the value is passed by a dynamic member
					// invocation on the row list. A cell whose read fails is recorded as null in
					// its place and does not stop the loop.
					try {
						if (DynamicCallSiteCache.DynamicSites.eon == null) {
							DynamicCallSiteCache.DynamicSites.eon = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, int, int, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetIndex(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null) }));
						}
						if (DynamicCallSiteCache.DynamicSites.eom == null) {
							DynamicCallSiteCache.DynamicSites.eom = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultIndexed, Strings.dkd(-281384117), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
						}
						object obj4 = DynamicCallSiteCache.DynamicSites.eon.Target(DynamicCallSiteCache.DynamicSites.eon, DynamicCallSiteCache.DynamicSites.eom.Target(DynamicCallSiteCache.DynamicSites.eom, obj3), i, j);
						if (DynamicCallSiteCache.DynamicSites.eop == null) {
							DynamicCallSiteCache.DynamicSites.eop = System.Runtime.CompilerServices.CallSite<Action<System.Runtime.CompilerServices.CallSite, System.Collections.Generic.List<object>, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ResultDiscarded, Strings.dkd(-281338629), null, typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null), Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
						}
						if (DynamicCallSiteCache.DynamicSites.eoo == null) {
							DynamicCallSiteCache.DynamicSites.eoo = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281384129), typeof(DynamicCallSiteCache), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
						}
						DynamicCallSiteCache.DynamicSites.eop.Target(DynamicCallSiteCache.DynamicSites.eop, list, DynamicCallSiteCache.DynamicSites.eoo.Target(DynamicCallSiteCache.DynamicSites.eoo, obj4));
					} catch {
						list.Add(null);
					}
				}
				list2.Add(list);
			}
			// The rows are stored last. Any failure earlier in the try means the caller gets no
			// partial dictionary, only the wrapped exception.
			dictionary[Strings.dkd(-281341899)] = list2;
		} catch (Exception e) {
			// The new message is the prefix text joined with the inner message, and the original
			// exception is kept as InnerException.
			throw new InvalidOperationException(Strings.dkd(-281371159) + e.Message, e);
		}
		return dictionary;
	}
	/// <summary>
	/// Returns true only when a non-blank address remains after parsing. Both out values are set to
	/// null first, so a false result caused by blank input leaves them null.
	/// </summary>
	public static bool TryParseSpec(string rangeExpr, out string sheetName, out string rangeAddress) {
		sheetName = null;
		rangeAddress = null;
		if (string.IsNullOrWhiteSpace(rangeExpr)) {
			return false;
		}
		string text = rangeExpr.Trim();
		// When the trimmed text starts with one marker and ends with the other, exactly one
		// character is removed from each end. This assumes each marker is a single character, and
		// only one pair is stripped.
		if (text.StartsWith(Strings.dkd(-281371188)) && text.EndsWith(Strings.dkd(-281371212))) {
			text = text.Substring(1, text.Length - 2);
		}
		// Text that held only the two markers becomes blank after stripping and is rejected here.
		if (string.IsNullOrWhiteSpace(text)) {
			return false;
		}
		if (text.Contains(Strings.dkd(-281374077))) {
			// The split keeps the same rules as BuildDescriptor: cut at the first '!' only, then
			// trim whitespace and then quote characters from the sheet part. No leading-marker or
			// separator handling is applied here, so the whole prefix becomes sheetName.
			string[] array = text.Split(new char[] { '!' }, 2);
			sheetName = array[0].Trim().Trim(new char[] { '\'', '"' });
			rangeAddress = array[1].Trim();
		} else {
			// Without a sheet prefix, sheetName stays null and the whole text is the address.
			rangeAddress = text;
		}
		// If this branch runs for 'S'!, sheetName is S and rangeAddress is empty, so false is
		// returned while sheetName is still set. Callers should check the return value before
		// using either out value.
		return !string.IsNullOrWhiteSpace(rangeAddress);
	}
}
