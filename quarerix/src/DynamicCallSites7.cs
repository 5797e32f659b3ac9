/*
 * Copies numeric values from a string dictionary onto a dynamically typed object through cached C#
 * runtime-binder call sites. ApplyRangeDeltas handles two fixed keys: for each, it reads a current
 * value and a baseline value from the same owner object and writes the parsed input plus any
 * positive gap between them. ApplyUnlistedEntries sends each remaining key through one of two
 * static methods, which are bound at runtime against the target's actual type. Call sites are
 * built on first use by small factory methods and kept in static fields, so binding work is done
 * once per site rather than per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal static partial class DynamicCallSites7
{
	/// <summary>
	/// One cached site per step of each lookup chain; First and Second fields mirror each other,
	/// split into current-value reads, baseline reads and writes.
	/// </summary>
	private static class RangeSites
	{
		public static CallSite<Func<CallSite, object, object>> FirstValueOwner;

		public static CallSite<Func<CallSite, object, string, object>> FirstValueItem;

		public static CallSite<Func<CallSite, object, object>> FirstValueGet;

		public static CallSite<Func<CallSite, object, float>> FirstValueConvert;

		public static CallSite<Func<CallSite, object, object>> FirstBaseOwner;

		public static CallSite<Func<CallSite, object, string, object>> FirstBaseItem;

		public static CallSite<Func<CallSite, object, object>> FirstBaseGet;

		public static CallSite<Func<CallSite, object, float>> FirstBaseConvert;

		public static CallSite<Func<CallSite, object, object>> FirstSetOwner;

		public static CallSite<Func<CallSite, object, string, object>> FirstSetItem;

		public static CallSite<Func<CallSite, object, float, object>> FirstSetValue;

		public static CallSite<Func<CallSite, object, object>> SecondValueOwner;

		public static CallSite<Func<CallSite, object, string, object>> SecondValueItem;

		public static CallSite<Func<CallSite, object, object>> SecondValueGet;

		public static CallSite<Func<CallSite, object, float>> SecondValueConvert;

		public static CallSite<Func<CallSite, object, object>> SecondBaseOwner;

		public static CallSite<Func<CallSite, object, string, object>> SecondBaseItem;

		public static CallSite<Func<CallSite, object, object>> SecondBaseGet;

		public static CallSite<Func<CallSite, object, float>> SecondBaseConvert;

		public static CallSite<Func<CallSite, object, object>> SecondSetOwner;

		public static CallSite<Func<CallSite, object, string, object>> SecondSetItem;

		public static CallSite<Func<CallSite, object, float, object>> SecondSetValue;
	}

	/// <summary>
	/// Cached sites for the two static dispatch calls in ApplyUnlistedEntries, one taking a value
	/// and one taking a key and value.
	/// </summary>
	private static class EntrySites
	{
		public static CallSite<Action<CallSite, Type, object, string>> ApplySingle;

		public static CallSite<Action<CallSite, Type, object, string, string>> ApplyPair;
	}

	/// <summary>
	/// Builds a dynamic property or field read of the given member name, resolved against whatever
	/// runtime type the receiver has.
	/// </summary>
	private static CallSite<Func<CallSite, object, object>> CreateGetSite(string name)
	{
		return CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, name, typeof(DynamicCallSites7), new CSharpArgumentInfo[1] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
	}

	/// <summary>
	/// Builds a dynamic call to a fixed method that takes one string; the argument is flagged as a
	/// compile-time-typed constant, so binding treats it as a literal string.
	/// </summary>
	private static CallSite<Func<CallSite, object, string, object>> CreateItemSite()
	{
		return CallSite<Func<CallSite, object, string, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281345281), null, typeof(DynamicCallSites7), new CSharpArgumentInfo[2]
		{
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
		}));
	}

	/// <summary>
	/// Explicit conversion lets a numeric result of another runtime type, such as double or int, be
	/// narrowed to float.
	/// </summary>
	private static CallSite<Func<CallSite, object, float>> CreateConvertSite()
	{
		return CallSite<Func<CallSite, object, float>>.Create(Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(float), typeof(DynamicCallSites7)));
	}

	/// <summary>
	/// Writes the float to the same member name that the value and baseline reads use, so one round
	/// trip reads and updates one member.
	/// </summary>
	private static CallSite<Func<CallSite, object, float, object>> CreateSetSite()
	{
		return CallSite<Func<CallSite, object, float, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, Strings.Get(-281382304), typeof(DynamicCallSites7), new CSharpArgumentInfo[2]
		{
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
		}));
	}

	/// <summary>
	/// For each of two keys, it parses the input float, reads current and baseline values from the
	/// target, and writes input plus (current minus baseline) only when that difference is
	/// positive.
	/// </summary>
	private static void ApplyRangeDeltas(object target, Dictionary<string, string> values)
	{
		// When both baseline keys are supplied in the input, the method does nothing at all.
		if (values.ContainsKey(Strings.Get(-281378135)) && values.ContainsKey(Strings.Get(-281378169)))
		{
			return;
		}
		// A single try covers both keys, so a binding or conversion failure on the first key also
		// skips the second, and every exception is discarded silently.
		try
		{
			string firstText;
			float firstValue;
			// Absent keys or text that fails invariant-culture float parsing skip this block
			// without error; "1.5" parses, "1,5" does not.
			if (values.TryGetValue(Strings.Get(-281382523), out firstText) && float.TryParse(firstText, NumberStyles.Float, CultureInfo.InvariantCulture, out firstValue))
			{
				// Each site is created only when its field is still null and reused afterwards;
				// the sites themselves come from shared factories.
				if (RangeSites.FirstValueConvert == null)
				{
					RangeSites.FirstValueConvert = CreateConvertSite();
				}
				if (RangeSites.FirstValueGet == null)
				{
					RangeSites.FirstValueGet = CreateGetSite(Strings.Get(-281382304));
				}
				if (RangeSites.FirstValueItem == null)
				{
					RangeSites.FirstValueItem = CreateItemSite();
				}
				if (RangeSites.FirstValueOwner == null)
				{
					RangeSites.FirstValueOwner = CreateGetSite(Strings.Get(-281375381));
				}
				// Evaluated inside out: read the owner member from target, call the item method
				// with the first key, read the value member, then convert to float.
				float current = RangeSites.FirstValueConvert.Target(RangeSites.FirstValueConvert, RangeSites.FirstValueGet.Target(RangeSites.FirstValueGet, RangeSites.FirstValueItem.Target(RangeSites.FirstValueItem, RangeSites.FirstValueOwner.Target(RangeSites.FirstValueOwner, target), Strings.Get(-281382523))));
				if (RangeSites.FirstBaseConvert == null)
				{
					RangeSites.FirstBaseConvert = CreateConvertSite();
				}
				if (RangeSites.FirstBaseGet == null)
				{
					RangeSites.FirstBaseGet = CreateGetSite(Strings.Get(-281382304));
				}
				if (RangeSites.FirstBaseItem == null)
				{
					RangeSites.FirstBaseItem = CreateItemSite();
				}
				if (RangeSites.FirstBaseOwner == null)
				{
					RangeSites.FirstBaseOwner = CreateGetSite(Strings.Get(-281375381));
				}
				// Same chain as above but looked up with the baseline key, giving the value the
				// current one is measured against.
				float baseline = RangeSites.FirstBaseConvert.Target(RangeSites.FirstBaseConvert, RangeSites.FirstBaseGet.Target(RangeSites.FirstBaseGet, RangeSites.FirstBaseItem.Target(RangeSites.FirstBaseItem, RangeSites.FirstBaseOwner.Target(RangeSites.FirstBaseOwner, target), Strings.Get(-281378135))));
				float delta = current - baseline;
				// Example: current 12, baseline 10, input 5 gives delta 2 and writes 7; current 9
				// gives delta -1 and writes nothing. A NaN delta also fails the test.
				if (delta > 0f)
				{
					if (RangeSites.FirstSetValue == null)
					{
						RangeSites.FirstSetValue = CreateSetSite();
					}
					if (RangeSites.FirstSetItem == null)
					{
						RangeSites.FirstSetItem = CreateItemSite();
					}
					if (RangeSites.FirstSetOwner == null)
					{
						RangeSites.FirstSetOwner = CreateGetSite(Strings.Get(-281375381));
					}
					// The write targets the item for the first key, not the baseline item, so the
					// baseline remains unchanged.
					RangeSites.FirstSetValue.Target(RangeSites.FirstSetValue, RangeSites.FirstSetItem.Target(RangeSites.FirstSetItem, RangeSites.FirstSetOwner.Target(RangeSites.FirstSetOwner, target), Strings.Get(-281382523)), firstValue + delta);
				}
			}
			string secondText;
			float secondValue;
			// Repeats the first key's logic for the second key with its own baseline key and its
			// own set of cached sites.
			if (values.TryGetValue(Strings.Get(-281382519), out secondText) && float.TryParse(secondText, NumberStyles.Float, CultureInfo.InvariantCulture, out secondValue))
			{
				if (RangeSites.SecondValueConvert == null)
				{
					RangeSites.SecondValueConvert = CreateConvertSite();
				}
				if (RangeSites.SecondValueGet == null)
				{
					RangeSites.SecondValueGet = CreateGetSite(Strings.Get(-281382304));
				}
				if (RangeSites.SecondValueItem == null)
				{
					RangeSites.SecondValueItem = CreateItemSite();
				}
				if (RangeSites.SecondValueOwner == null)
				{
					RangeSites.SecondValueOwner = CreateGetSite(Strings.Get(-281375381));
				}
				float current = RangeSites.SecondValueConvert.Target(RangeSites.SecondValueConvert, RangeSites.SecondValueGet.Target(RangeSites.SecondValueGet, RangeSites.SecondValueItem.Target(RangeSites.SecondValueItem, RangeSites.SecondValueOwner.Target(RangeSites.SecondValueOwner, target), Strings.Get(-281382519))));
				if (RangeSites.SecondBaseConvert == null)
				{
					RangeSites.SecondBaseConvert = CreateConvertSite();
				}
				if (RangeSites.SecondBaseGet == null)
				{
					RangeSites.SecondBaseGet = CreateGetSite(Strings.Get(-281382304));
				}
				if (RangeSites.SecondBaseItem == null)
				{
					RangeSites.SecondBaseItem = CreateItemSite();
				}
				if (RangeSites.SecondBaseOwner == null)
				{
					RangeSites.SecondBaseOwner = CreateGetSite(Strings.Get(-281375381));
				}
				float baseline = RangeSites.SecondBaseConvert.Target(RangeSites.SecondBaseConvert, RangeSites.SecondBaseGet.Target(RangeSites.SecondBaseGet, RangeSites.SecondBaseItem.Target(RangeSites.SecondBaseItem, RangeSites.SecondBaseOwner.Target(RangeSites.SecondBaseOwner, target), Strings.Get(-281378169))));
				float delta = current - baseline;
				if (delta > 0f)
				{
					if (RangeSites.SecondSetValue == null)
					{
						RangeSites.SecondSetValue = CreateSetSite();
					}
					if (RangeSites.SecondSetItem == null)
					{
						RangeSites.SecondSetItem = CreateItemSite();
					}
					if (RangeSites.SecondSetOwner == null)
					{
						RangeSites.SecondSetOwner = CreateGetSite(Strings.Get(-281375381));
					}
					// Writes secondValue plus the positive delta to the item fetched with the
					// second key.
					RangeSites.SecondSetValue.Target(RangeSites.SecondSetValue, RangeSites.SecondSetItem.Target(RangeSites.SecondSetItem, RangeSites.SecondSetOwner.Target(RangeSites.SecondSetOwner, target), Strings.Get(-281382519)), secondValue + delta);
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Hands each input entry that is not in any of the three key sets to a dynamically bound
	/// static method; exceptions here are not caught and propagate to the caller.
	/// </summary>
	private static void ApplyUnlistedEntries(object target, Dictionary<string, string> values)
	{
		foreach (KeyValuePair<string, string> item in values)
		{
			// A key found in any one of the three sets is skipped, so only entries outside all of
			// them reach dispatch.
			if (!IgnoredKeys.Contains(item.Key) && !ConfigKeys.Contains(item.Key) && !ExcludedKeys.Contains(item.Key))
			{
				// One specific key is routed to the single-value method; all other keys go to the
				// key-and-value method.
				if (item.Key == Strings.Get(-281379198))
				{
					if (EntrySites.ApplySingle == null)
					{
						// The first argument is flagged as a static type, so the call binds to a
						// static method on DynamicCallSites7; the result is discarded.
						EntrySites.ApplySingle = CallSite<Action<CallSite, Type, object, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466462), null, typeof(DynamicCallSites7), new CSharpArgumentInfo[3]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
						}));
					}
					// Because target is passed as dynamic, overload choice depends on its runtime
					// type.
					EntrySites.ApplySingle.Target(EntrySites.ApplySingle, typeof(DynamicCallSites7), target, item.Value);
				}
				else
				{
					if (EntrySites.ApplyPair == null)
					{
						EntrySites.ApplyPair = CallSite<Action<CallSite, Type, object, string, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.Get(-281466455), null, typeof(DynamicCallSites7), new CSharpArgumentInfo[4]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
						}));
					}
					// Passes the key alongside its value so the called method can tell entries
					// apart.
					EntrySites.ApplyPair.Target(EntrySites.ApplyPair, typeof(DynamicCallSites7), target, item.Key, item.Value);
				}
			}
		}
	}
}
