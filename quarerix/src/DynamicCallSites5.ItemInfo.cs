/*
 * Reads values from a loaded project object through late-bound member access and returns them as
 * string-keyed dictionaries that carry a "success" flag. Both readers start from
 * state.PrimaryValue and return an error dictionary when it is null. Most member reads are wrapped
 * so that a failure leaves the field at its default. ReadLateBoundMember builds a dynamic
 * get-member call site, with the member names supplied by Strings.dkd.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class DynamicCallSites5
{
	/// <summary>
	/// Looks up an item by name, ignoring case, in a collection read from the root. If no name is
	/// given or nothing matches, it falls back to a different member of the root.
	/// </summary>
	internal static object ReadNamedMember(ContextState state, string memberName)
	{
		object root = (state != null) ? state.PrimaryValue : null;
		if ((dynamic)root == null)
		{
			return new Dictionary<string, object>
			{
				["success"] = false,
				["error"] = "project not loaded"
			};
		}
		object obj = null;
		if (!string.IsNullOrWhiteSpace(memberName))
		{
			// Enumerating this collection is not inside a try, so a failure here reaches the
			// caller; only the per-item name reads are guarded.
			foreach (object current in (dynamic)ReadLateBoundMember(root, Strings.dkd(-281399501)))
			{
				try
				{
					if (string.Equals(ReadLateBoundMember(current, Strings.dkd(-281345224)) as string, memberName, StringComparison.OrdinalIgnoreCase))
					{
						obj = current;
						break;
					}
				}
				catch
				{
				}
			}
		}
		// Also reached when memberName is null or whitespace, since the search is then skipped.
		if ((dynamic)obj == null)
		{
			try
			{
				obj = ReadLateBoundMember(root, Strings.dkd(-281401457));
			}
			catch
			{
			}
		}
		if ((dynamic)obj == null)
		{
			return new Dictionary<string, object>
			{
				["success"] = false,
				["error"] = "object not found"
			};
		}
		string name = null;
		string text = null;
		bool flag = false;
		int i = 0;
		int i2 = 0;
		try
		{
			name = (ReadLateBoundMember(obj, Strings.dkd(-281345224)) as string);
		}
		catch
		{
		}
		try
		{
			text = (ReadLateBoundMember(obj, Strings.dkd(-281293486)) as string);
		}
		catch
		{
		}
		try
		{
			flag = (bool)(dynamic)ReadLateBoundMember(obj, Strings.dkd(-281468679));
		}
		catch
		{
		}
		try
		{
			// Reads a member two levels deep; a null or missing intermediate throws, and width
			// stays at 0.
			i = (int)(dynamic)ReadLateBoundMember(ReadLateBoundMember(obj, Strings.dkd(-281460468)), Strings.dkd(-281345349));
		}
		catch
		{
		}
		try
		{
			i2 = (int)(dynamic)ReadLateBoundMember(ReadLateBoundMember(obj, Strings.dkd(-281460483)), Strings.dkd(-281345349));
		}
		catch
		{
		}
		return new Dictionary<string, object>
		{
			["success"] = true,
			["name"] = (name ?? string.Empty),
			["instanceId"] = (text ?? string.Empty),
			["gmlLive"] = flag,
			["width"] = i,
			["height"] = i2
		};
	}

	/// <summary>
	/// Reads three values from one member of the root; if that member read throws, all three keep
	/// their defaults yet success is still true.
	/// </summary>
	internal static object ReadTruncated(ContextState state, int maxLength)
	{
		object root = (state != null) ? state.PrimaryValue : null;
		if ((dynamic)root == null)
		{
			return new Dictionary<string, object>
			{
				["success"] = false,
				["error"] = "project not loaded"
			};
		}
		int i = 0;
		int j = 0;
		string text = null;
		try
		{
			object obj = ReadLateBoundMember(root, Strings.dkd(-281374310));
			try
			{
				i = (int)(dynamic)ReadLateBoundMember(obj, Strings.dkd(-281460320));
			}
			catch
			{
			}
			try
			{
				j = (int)(dynamic)ReadLateBoundMember(obj, Strings.dkd(-281330743));
			}
			catch
			{
			}
			try
			{
				text = (ReadLateBoundMember(obj, Strings.dkd(-281382275)) as string);
			}
			catch
			{
			}
		}
		catch
		{
		}
		// Clips the path, e.g. a 40-character text with maxLength 10 keeps its first 10
		// characters; a negative maxLength makes Substring throw.
		if (text != null && text.Length > maxLength)
		{
			text = text.Substring(0, maxLength);
		}
		return new Dictionary<string, object>
		{
			["success"] = true,
			["roomCount"] = i,
			["wordCount"] = j,
			["projectPath"] = (text ?? string.Empty)
		};
	}

	private static object ReadLateBoundMember(object target, string memberName)
	{
		// A new call site is created on every call, and the binder resolves memberName on the
		// target's runtime type with DynamicCallSites5 as the access context.
		CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
			Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(DynamicCallSites5),
				new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
		return site.Target(site, target);
	}
}
