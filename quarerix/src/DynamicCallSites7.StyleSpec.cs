/*
 * Applies a comma-separated spec to a settings object reached by a dynamic member read on a
 * target. It also holds two parsing helpers, thin forwarding wrappers, and the static holders for
 * the dynamic call sites of this partial class. ApplyDynamicSettings reads one member of the
 * target through a cached C# binder call site, then makes up to eight member writes on the
 * returned object from successive spec fields. Each site is created the first time it is found
 * null and reused afterwards. The sites live in nested static classes, so every call of the
 * process shares them. ParseHexColor packs a #RRGGBB string into one integer, and
 * GetFloatOrDefault reads a float from a string dictionary with a fallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using CSharpBinder = Microsoft.CSharp.RuntimeBinder.Binder;

internal static partial class DynamicCallSites7
{
    /// <summary>
    /// Fields are taken by position: field 0 is written as a string, field 1 as a float, field 2
    /// drives four boolean writes, field 3 a threshold boolean and field 4 an int. Missing trailing
    /// fields just skip their writes. Fields that fail to parse skip only their own write, so a
    /// partly valid spec is applied partly rather than rejected.
    /// </summary>
    private static void ApplyDynamicSettings(object target, string spec)
    {
        // The outer catch swallows every failure, including a null spec, a target without the read
        // member, or a failed bind. Writes made before the failing step stay applied, and the
        // caller gets no signal.
        try
        {
            // Empty fields are kept by this split, so "X," yields two parts, "X" and "". The empty
            // second part then fails the float parse and only the string write happens.
            string[] parts = spec.Split(new char[] { ',' });
            // A spec without a comma has a single part, so it returns before anything on the
            // target is read or written.
            if (parts.Length < 2)
            {
                return;
            }

            // One argument with no flags, the receiver of the member read, whose binding follows
            // its runtime type.
            CSharpArgumentInfo[] getterArgs =
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            };
            // The second entry carries UseCompileTimeType, so the assigned value is bound by its
            // static type (string, float, bool or int in the delegate signature) rather than only
            // by its runtime type.
            CSharpArgumentInfo[] setterArgs =
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
            };

            // Lazy creation without a lock: two threads arriving together may each build a site,
            // and the last assignment wins. The binder is told DynamicCallSites7 is the calling
            // context, which governs member accessibility.
            if (SettingSiteCache.ObjectReadSite1 == null)
            {
                SettingSiteCache.ObjectReadSite1 = CallSite<Func<CallSite, object, object>>.Create(
                    CSharpBinder.GetMember(CSharpBinderFlags.None, Strings.dkd(-281379198), typeof(DynamicCallSites7), getterArgs));
            }
            // Every later write targets this returned object, not the target itself. If the read
            // yields null, the first write throws and the outer catch ends the method.
            object settings = SettingSiteCache.ObjectReadSite1.Target(SettingSiteCache.ObjectReadSite1, target);

            if (SettingSiteCache.StringWriteSite1 == null)
            {
                SettingSiteCache.StringWriteSite1 = CallSite<Func<CallSite, object, string, object>>.Create(
                    CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281345224), typeof(DynamicCallSites7), setterArgs));
            }
            // Trimming lets specs like "X , 12" work, because surrounding spaces are dropped
            // before the value is assigned.
            SettingSiteCache.StringWriteSite1.Target(SettingSiteCache.StringWriteSite1, settings, parts[0].Trim());

            float size;
            // Parsing uses the invariant culture, so "12.5" is read as 12.5 on any machine.
            // NumberStyles.Float leaves out thousands separators, so "1,5" could never reach here
            // as one field anyway, and text like "abc" makes TryParse return false, skipping the
            // write.
            if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out size))
            {
                if (SettingSiteCache.FloatWriteSite1 == null)
                {
                    SettingSiteCache.FloatWriteSite1 = CallSite<Func<CallSite, object, float, object>>.Create(
                        CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281379284), typeof(DynamicCallSites7), setterArgs));
                }
                SettingSiteCache.FloatWriteSite1.Target(SettingSiteCache.FloatWriteSite1, settings, size);
            }

            // Field 2 is optional; when present it feeds four boolean writes, each true exactly
            // when the lowercased field text contains a given substring.
            if (parts.Length > 2)
            {
                // The text is lowercased with the invariant culture, so the Contains tests below
                // see it in lowercase regardless of how the spec was cased.
                string style = parts[2].Trim().ToLowerInvariant();

                if (SettingSiteCache.BoolWriteSite1 == null)
                {
                    SettingSiteCache.BoolWriteSite1 = CallSite<Func<CallSite, object, bool, object>>.Create(
                        CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281379309), typeof(DynamicCallSites7), setterArgs));
                }
                // This write and the next have no inner try, so a bind failure here abandons the
                // rest of the spec, fields 3 and 4 included, through the outer catch.
                SettingSiteCache.BoolWriteSite1.Target(SettingSiteCache.BoolWriteSite1, settings, style.Contains(Strings.dkd(-281380406)));

                if (SettingSiteCache.BoolWriteSite2 == null)
                {
                    SettingSiteCache.BoolWriteSite2 = CallSite<Func<CallSite, object, bool, object>>.Create(
                        CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281379322), typeof(DynamicCallSites7), setterArgs));
                }
                SettingSiteCache.BoolWriteSite2.Target(SettingSiteCache.BoolWriteSite2, settings, style.Contains(Strings.dkd(-281380431)));

                // This write and the next each have their own try, so if the settings object lacks
                // the member, the failure is ignored and the following steps still run.
                try
                {
                    if (SettingSiteCache.BoolWriteSite3 == null)
                    {
                        SettingSiteCache.BoolWriteSite3 = CallSite<Func<CallSite, object, bool, object>>.Create(
                            CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281379317), typeof(DynamicCallSites7), setterArgs));
                    }
                    SettingSiteCache.BoolWriteSite3.Target(SettingSiteCache.BoolWriteSite3, settings, style.Contains(Strings.dkd(-281380446)));
                }
                catch
                {
                }

                try
                {
                    if (SettingSiteCache.BoolWriteSite4 == null)
                    {
                        SettingSiteCache.BoolWriteSite4 = CallSite<Func<CallSite, object, bool, object>>.Create(
                            CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281380357), typeof(DynamicCallSites7), setterArgs));
                    }
                    SettingSiteCache.BoolWriteSite4.Target(SettingSiteCache.BoolWriteSite4, settings, style.Contains(Strings.dkd(-281380462)));
                }
                catch
                {
                }
            }

            int weight;
            // The short-circuit keeps parts[3] from being indexed when fewer than four fields
            // exist. This int.TryParse passes no culture, so it uses the current culture's number
            // format.
            if (parts.Length > 3 && int.TryParse(parts[3].Trim(), out weight))
            {
                if (SettingSiteCache.BoolWriteSite5 == null)
                {
                    SettingSiteCache.BoolWriteSite5 = CallSite<Func<CallSite, object, bool, object>>.Create(
                        CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281379309), typeof(DynamicCallSites7), setterArgs));
                }
                // The threshold is inclusive: "700" gives true, "400" gives false. The member name
                // argument is the same one BoolWriteSite1 uses, so when fields 2 and 3 are both
                // present, this value overwrites the one derived from the style text.
                SettingSiteCache.BoolWriteSite5.Target(SettingSiteCache.BoolWriteSite5, settings, weight >= 700);
            }

            int color;
            // Only decimal integer text is accepted here, so a value like "#FF0000" fails TryParse
            // and leaves the int member untouched. ParseHexColor is not applied to this field.
            if (parts.Length > 4 && int.TryParse(parts[4].Trim(), out color))
            {
                if (SettingSiteCache.IntWriteSite1 == null)
                {
                    SettingSiteCache.IntWriteSite1 = CallSite<Func<CallSite, object, int, object>>.Create(
                        CSharpBinder.SetMember(CSharpBinderFlags.None, Strings.dkd(-281380392), typeof(DynamicCallSites7), setterArgs));
                }
                SettingSiteCache.IntWriteSite1.Target(SettingSiteCache.IntWriteSite1, settings, color);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns 0 for null, empty, too-short or unprefixed input, so a result of 0 cannot tell
    /// failure apart from "#000000". Characters after the seventh are ignored.
    /// </summary>
    private static long ParseHexColor(string hex)
    {
        if (string.IsNullOrEmpty(hex) || hex.Length < 7 || hex[0] != '#')
        {
            return 0L;
        }
        // Only the length and the leading '#' were checked, so a non-hex character such as
        // "#GG0000" makes int.Parse throw a FormatException to the caller.
        int red = int.Parse(hex.Substring(1, 2), NumberStyles.HexNumber);
        int green = int.Parse(hex.Substring(3, 2), NumberStyles.HexNumber);
        int blue = int.Parse(hex.Substring(5, 2), NumberStyles.HexNumber);
        // Shift binds tighter than OR, so red lands in the low byte, green in the next and blue in
        // the third. For "#102030": red 16, green 32 shifted by 8 gives 8192, blue 48 shifted by
        // 16 gives 3145728, so the result is 3153936 (0x302010).
        return red | green << 8 | blue << 16;
    }

    /// <summary>
    /// A missing key and unparseable text both yield defaultValue, so callers cannot tell the two
    /// cases apart. A null dictionary throws, because TryGetValue is called on it directly.
    /// </summary>
    private static float GetFloatOrDefault(Dictionary<string, string> values, string key, float defaultValue)
    {
        string text;
        if (!values.TryGetValue(key, out text))
        {
            return defaultValue;
        }
        float result;
        // Invariant-culture parsing means "2.5" gives 2.5 everywhere, while "2,5" fails and falls
        // back to the default.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
        {
            return defaultValue;
        }
        return result;
    }

    /// <summary>
    /// Forwards unchanged to ResolveAndApply; an omitted log stays null and is passed on as null.
    /// </summary>
    internal static object ResolveValue(CallContext context, object target, Action<string> log = null)
    {
        return ResolveAndApply(context, target, log);
    }

    /// <summary>
    /// Forwards unchanged to Process, with the same argument order and the same null default for
    /// log.
    /// </summary>
    internal static object ResolveValueChecked(CallContext context, object target, Action<string> log = null)
    {
        return Process(context, target, log);
    }

    /// <summary>
    /// Forwards to ApplyMembers, with the argument order preserved as target first, then context.
    /// </summary>
    internal static void WriteBinding(object target, CallContext context, Action<string> log = null)
    {
        ApplyMembers(target, context, log);
    }

    /// <summary>
    /// Forwards to InvokeGuardedWithLog with the same three arguments.
    /// </summary>
    private static void ForwardAction(object target, object argument, Action<string> log)
    {
        InvokeGuardedWithLog(target, argument, log);
    }

    /// <summary>
    /// Passes the target to CollectStringMembers and discards nothing, since that call's result is
    /// not used here.
    /// </summary>
    private static void ProcessObject(object target)
    {
        CollectStringMembers(target);
    }

    /// <summary>
    /// Each nested cache below holds static call-site fields that start null. Code is expected to
    /// create a site on first use and store it, as ApplyDynamicSettings does with SettingSiteCache.
    /// The generic delegate type of a field fixes the receiver and argument types its site accepts,
    /// and for Func sites, the return type.
    /// </summary>
    private static class PropertySiteCache
    {
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite2;
        public static CallSite<Func<CallSite, object, float>> FloatReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite3;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite2;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite4;
        public static CallSite<Func<CallSite, object, float>> FloatReadSite2;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite5;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite3;
        public static CallSite<Func<CallSite, object, float, object>> FloatWriteSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite6;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite4;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite7;
        public static CallSite<Func<CallSite, object, float>> FloatReadSite3;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite8;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite5;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite9;
        public static CallSite<Func<CallSite, object, float>> FloatReadSite4;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite10;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite6;
        public static CallSite<Func<CallSite, object, float, object>> FloatWriteSite2;
    }

    /// <summary>
    /// Sites here take an object receiver and either read an object member or write a string, bool,
    /// float or int value.
    /// </summary>
    private static class ValueSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite1;
        public static CallSite<Func<CallSite, object, bool, object>> BoolWriteSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite2;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite2;
        public static CallSite<Func<CallSite, object, float, object>> FloatWriteSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite3;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite3;
        public static CallSite<Func<CallSite, object, int, object>> IntWriteSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite4;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite4;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite5;
    }

    /// <summary>
    /// Mixes member reads, a string-argument read, a binary two-object site, a bool conversion and
    /// two Action sites that return no result.
    /// </summary>
    private static class MethodSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Func<CallSite, object, string, object>> StringReadSite1;
        public static CallSite<Func<CallSite, object, object, object>> ObjectPairSite1;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite2;
        public static CallSite<Action<CallSite, object, object>> ActionPairSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite3;
        public static CallSite<Action<CallSite, object, string>> ActionStringSite1;
    }

    /// <summary>
    /// Both sites take a Type as their first argument after the CallSite, followed by an object and
    /// one or two strings, and return nothing.
    /// </summary>
    private static class TypeSiteCache
    {
        public static CallSite<Action<CallSite, Type, object, string>> TypeWriteSite1;
        public static CallSite<Action<CallSite, Type, object, string, string>> TypeWriteSite2;
    }

    /// <summary>
    /// Two sites with the same signature: an object receiver plus a string argument, returning
    /// object.
    /// </summary>
    private static class LookupSiteCache
    {
        public static CallSite<Func<CallSite, object, string, object>> StringLookupSite1;
        public static CallSite<Func<CallSite, object, string, object>> StringLookupSite2;
    }

    /// <summary>
    /// Covers reads of object, string, int and IEnumerable results. Several Action sites take a
    /// Type first and then a dictionary, a ConfigNode with a log callback, or an object with a log
    /// callback.
    /// </summary>
    private static class CallSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite1;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Func<CallSite, object, string>> StringReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite2;
        public static CallSite<Func<CallSite, object, int>> IntReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite3;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite4;
        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableReadSite1;
        public static CallSite<Func<CallSite, Type, object, string, Action<string>, object>> ConvertInvokeSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite5;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite2;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite6;
        public static CallSite<Func<CallSite, object, string, object>> StringLookupSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite7;
        public static CallSite<Func<CallSite, object, string, object>> StringLookupSite2;
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite2;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite3;
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite3;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite4;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite8;
        public static CallSite<Func<CallSite, object, string>> StringReadSite2;
        public static CallSite<Action<CallSite, Type, object, object, Action<string>>> TypeActionSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite9;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite1;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite2;
        public static CallSite<Action<CallSite, Type, object, ConfigNode, Action<string>>> TypeHandlerSite1;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite3;
    }

    /// <summary>
    /// Pair, bool and object reads plus Type-first Action sites whose signatures repeat those in
    /// CallSiteCache, kept as separate fields so each use site caches its own binding.
    /// </summary>
    private static class ActionSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite1;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Action<CallSite, Type, object>> TypeWriteSite1;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite1;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite2;
        public static CallSite<Action<CallSite, Type, object, ConfigNode, Action<string>>> TypeHandlerSite1;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite3;
    }

    /// <summary>
    /// Object, string and IEnumerable reads, plus a string-argument Action site.
    /// </summary>
    private static class ReaderSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite2;
        public static CallSite<Func<CallSite, object, string>> StringReadSite1;
        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableReadSite1;
        public static CallSite<Action<CallSite, object, string>> StringWriteSite1;
    }

    /// <summary>
    /// Three binary two-object sites, two bool conversions, one object read and one Action taking
    /// two objects.
    /// </summary>
    private static class InvokeSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite1;
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite2;
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite3;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite1;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite2;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Action<CallSite, object, object>> PairWriteSite1;
    }

    /// <summary>
    /// Used by ApplyDynamicSettings in declaration order: one read of the settings object, then a
    /// string write, a float write, five bool writes and an int write.
    /// </summary>
    private static class SettingSiteCache
    {
        /// <summary>
        /// Holds the site that reads the settings object from the target; all writes in
        /// ApplyDynamicSettings depend on its result.
        /// </summary>
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Func<CallSite, object, string, object>> StringWriteSite1;
        public static CallSite<Func<CallSite, object, float, object>> FloatWriteSite1;
        public static CallSite<Func<CallSite, object, bool, object>> BoolWriteSite1;
        public static CallSite<Func<CallSite, object, bool, object>> BoolWriteSite2;
        public static CallSite<Func<CallSite, object, bool, object>> BoolWriteSite3;
        public static CallSite<Func<CallSite, object, bool, object>> BoolWriteSite4;
        /// <summary>
        /// A separate site from BoolWriteSite1 even though both bind the same member name, so the
        /// field-3 write keeps its own cached binding.
        /// </summary>
        public static CallSite<Func<CallSite, object, bool, object>> BoolWriteSite5;
        public static CallSite<Func<CallSite, object, int, object>> IntWriteSite1;
    }

    /// <summary>
    /// Reads of bool, int, IEnumerable and object results, bool and int writes, a Type-and-string
    /// read and Type-first dictionary or ConfigNode Action sites.
    /// </summary>
    private static class BindingSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> PairReadSite1;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Func<CallSite, object, string, object>> StringReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite2;
        public static CallSite<Func<CallSite, object, int>> IntReadSite1;
        public static CallSite<Func<CallSite, object, bool, object>> BoolWriteSite1;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite2;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite3;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite3;
        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite4;
        public static CallSite<Func<CallSite, object, int, object>> IntWriteSite1;
        public static CallSite<Func<CallSite, Type, object, string, object>> TypeStringReadSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite5;
        public static CallSite<Func<CallSite, object, bool>> BoolReadSite4;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite6;
        public static CallSite<Action<CallSite, object, object>> ObjectWriteSite1;
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite7;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite1;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite2;
        public static CallSite<Action<CallSite, Type, object, ConfigNode, Action<string>>> TypeHandlerSite1;
        public static CallSite<Action<CallSite, Type, object, Dictionary<string, string>>> TypeDictSite3;
    }

    /// <summary>
    /// Most sites here take a receiver, a member name string, BindingFlags, two objects and an
    /// object array. TypeIntWriteSite1 instead takes a Type, two objects and an int, and one site
    /// is a plain object read.
    /// </summary>
    private static class ReflectionSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> ObjectReadSite1;
        public static CallSite<Action<CallSite, object, string, BindingFlags, object, object, object[]>> MemberInvokeSite1;
        public static CallSite<Action<CallSite, object, string, BindingFlags, object, object, object[]>> MemberInvokeSite2;
        public static CallSite<Action<CallSite, Type, object, object, int>> TypeIntWriteSite1;
        public static CallSite<Action<CallSite, object, string, BindingFlags, object, object, object[]>> MemberInvokeSite3;
        public static CallSite<Action<CallSite, object, string, BindingFlags, object, object, object[]>> MemberInvokeSite4;
        public static CallSite<Action<CallSite, object, string, BindingFlags, object, object, object[]>> MemberInvokeSite5;
    }
}
