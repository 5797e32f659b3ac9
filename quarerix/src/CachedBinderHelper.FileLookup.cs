using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class CachedBinderHelper {
	private readonly object target;

	private static class FileLookupSites {
		public static CallSite<Func<CallSite, object, object>> HandleOwner;
		public static CallSite<Func<CallSite, object, object>> HandleValue;
		public static CallSite<Func<CallSite, object, object>> Items;
		public static CallSite<Func<CallSite, object, object>> ItemPath;
		public static CallSite<Func<CallSite, object, object>> ItemResult;
	}

	/// <summary>
	/// The call site is built on first use and stored through the ref field, so later lookups reuse
	/// the cached binding.
	/// </summary>
	private static object GetMemberValue(ref CallSite<Func<CallSite, object, object>> site, string name, object instance) {
		if (site == null) {
			site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(
					CSharpBinderFlags.None,
					name,
					typeof(CachedBinderHelper),
					new CSharpArgumentInfo[] {
						CSharpArgumentInfo.Create(
							CSharpArgumentInfoFlags.None,
							(string)null)}));
		}

		return site.Target(site, instance);
	}

	private object FindItemByFileName(string @as) {
		// An empty path or no target yields null without touching the application.
		if (string.IsNullOrEmpty(@as) || target == null) {
			return null;
		}

		try {
			object handleOwner = GetMemberValue(ref FileLookupSites.HandleOwner, Strings.dkd(-281311430), target);
			object handleValue = GetMemberValue(ref FileLookupSites.HandleValue, Strings.dkd(-281311459), handleOwner);
			IntPtr handle = new IntPtr((dynamic)handleValue);
			DynamicCallSites5.ContextState @on = DynamicCallSites5.FindRunningObjectByWindow(handle);
			object primaryValue = (@on != null) ? (object)@on.PrimaryValue : null;
			if (primaryValue == null) {
				return null;
			}

			string @for = Path.GetFileName(@as);
			IEnumerable items = (dynamic)GetMemberValue(ref FileLookupSites.Items, Strings.dkd(-281399501), primaryValue);
			foreach (object @in in items) {
				try {
					string by = null;
					try {
						by = GetMemberValue(ref FileLookupSites.ItemPath, Strings.dkd(-281293486), @in) as string;
					} catch {
					}

					// Items whose path is empty or cannot be read are skipped.
					if (string.IsNullOrEmpty(by)) {
						continue;
					}

					if (string.Equals(by.Trim(), @as.Trim(), StringComparison.OrdinalIgnoreCase)) {
						try {
							return GetMemberValue(ref FileLookupSites.ItemResult, Strings.dkd(-281296773), @in);
						} catch {
						}
					}

					string @add = Path.GetFileName(by);
					// Because the loop returns at the first hit, an earlier item with only the
					// same file name wins over a later item whose full path matches.
					if (!string.IsNullOrEmpty(@add) && string.Equals(@add, @for, StringComparison.OrdinalIgnoreCase)) {
						try {
							return GetMemberValue(ref FileLookupSites.ItemResult, Strings.dkd(-281296773), @in);
						} catch {
						}
					}
				} catch {
				}
			}
		} catch (Exception) {
		}

		return null;
	}
}
