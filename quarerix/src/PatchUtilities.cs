/*
 * Rewrites the source text of components inside a dynamically typed project object, and keeps a
 * matching file on disk in step with it. RunReplacements scans the components and builds a plan of
 * marked blocks to strip or whole components to drop. Unless it is a dry run, it then re-reads
 * each candidate, confirms the text is unchanged, and hands the work to caller-supplied delegates,
 * stopping at the first failure. ApplyFilePatch checks a manifest entry and its file path, backs
 * the file up, and replaces both the component text and the file, rolling both back on error.
 * Every member access on the project goes through a lazily created dynamic call site cached in one
 * of two nested static classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;

internal static class PatchUtilities
{
    /// <summary>
    /// Throws unless at least one flag is true; either flag alone is enough to pass.
    /// </summary>
    internal static void EnsureAnyFlag(bool first, bool second)
    {
        if (!first && !second)
        {
            throw new InvalidOperationException(Strings.dkd(-281342730));
        }
    }

    /// <summary>
    /// Builds begin and end marker strings around the marker name and finds each through a regex
    /// wrapped around the escaped marker. Returns the input unchanged when neither marker occurs.
    /// Throws, naming the marker, unless there is exactly one of each with the end after the begin.
    /// On success it removes everything from the start of the begin match through the end of the
    /// end match, plus one following newline if there is one.
    /// </summary>
    internal static string RemoveMarkedBlock(string code, string marker)
    {
        // Both markers share the same prefix and differ only in suffix. Regex.Escape below makes
        // characters in the marker name match literally.
        string beginMarker = Strings.dkd(-281342857) + marker + Strings.dkd(-281342875);
        string endMarker = Strings.dkd(-281342857) + marker + Strings.dkd(-281342890);
        MatchCollection beginMatches = Regex.Matches(code, Strings.dkd(-281342883) + Regex.Escape(beginMarker) + Strings.dkd(-281342911));
        MatchCollection endMatches = Regex.Matches(code, Strings.dkd(-281342883) + Regex.Escape(endMarker) + Strings.dkd(-281342911));
        // Returning the very same string is how RunReplacements tells that a component has no
        // block: it compares the result with the input.
        if (beginMatches.Count == 0 && endMatches.Count == 0)
        {
            return code;
        }
        // Duplicate, one-sided or reversed markers throw rather than guessing which span to
        // remove; equal indexes throw too.
        if (beginMatches.Count != 1 || endMatches.Count != 1 || endMatches[0].Index <= beginMatches[0].Index)
        {
            throw new InvalidOperationException(Strings.dkd(-281342914) + marker);
        }
        // Example: a begin match at index 10 and an end match at index 40 of length 12 give end =
        // 52. If code[52] is '\n', end becomes 53 and 43 characters are removed starting at index
        // 10.
        int end = endMatches[0].Index + endMatches[0].Length;
        // The bounds check covers an end marker that closes the text. Only a single '\n' is
        // consumed.
        if (end < code.Length && code[end] == '\n')
        {
            end++;
        }
        return code.Remove(beginMatches[0].Index, end - beginMatches[0].Index);
    }

    /// <summary>
    /// Plans and optionally applies removals across the project's components. The result object
    /// holds a flag that is true only when no failure was recorded, the dryRun value, and the
    /// planned, patched, removed, results and failures arrays. applyPatch receives (name, old text,
    /// new text) and removeModule receives the name. Each must return an object whose success field
    /// is a boolean; a missing field counts as false.
    /// </summary>
    internal static JObject RunReplacements(object project, string moduleName, bool dryRun, Func<string, string, string, JObject> applyPatch, Func<string, JObject> removeModule)
    {
        // The first IsTrue short-circuits on a null project, so the member read and conversion are
        // never attempted on null. Otherwise the method throws when the converted member value is
        // not zero.
        object isMissing = Binary(ref ReplacementCallSites.EqualitySite, ExpressionType.Equal, CSharpBinderFlags.None, CSharpArgumentInfoFlags.Constant, project, (object)null);
        if (IsTrue(ref ReplacementCallSites.TruthySite, isMissing)
            || IsTrue(ref ReplacementCallSites.NotTruthySite, Binary(ref ReplacementCallSites.OrSite, ExpressionType.Or, CSharpBinderFlags.BinaryOperationLogical, CSharpArgumentInfoFlags.None, isMissing,
                Binary(ref ReplacementCallSites.NotEqualZeroSite, ExpressionType.NotEqual, CSharpBinderFlags.None, CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant,
                    InvokeStatic(ref ReplacementCallSites.ConvertInvokeSite, typeof(Convert), Strings.dkd(-281345138), GetMember(ref ReplacementCallSites.StatusGetSite, project, Strings.dkd(-281345168))), 0))))
        {
            throw new InvalidOperationException(Strings.dkd(-281342947));
        }

        // Runs once before the scan, and again inside the apply loop before each candidate.
        InvokeStaticDiscarded(ref ReplacementCallSites.ProcessInputSite, typeof(DynamicStateVerifier), Strings.dkd(-281342000), project);
        // Item1 is the component name and Item2 its text as scanned. Item3 is the text with the
        // block removed, empty for removals. Item4 is true when the whole component is to be
        // removed.
        var candidates = new List<Tuple<string, string, string, bool>>();
        // The project member is converted dynamically to IEnumerable so it can be walked with
        // foreach.
        IEnumerable components = ConvertTo(ref ReplacementCallSites.EnumerableSite, GetMember(ref ReplacementCallSites.EnumerableSourceSite, project, Strings.dkd(-281345203)));
        foreach (object component in components)
        {
            // Only component types 1 and 3 are considered; every other type is skipped before its
            // text is read.
            int componentType = ConvertTo(ref ReplacementCallSites.ToIntSite, InvokeStatic(ref ReplacementCallSites.ItemConvertSite, typeof(Convert), Strings.dkd(-281345138), GetMember(ref ReplacementCallSites.ItemFieldSite, component, Strings.dkd(-281345310))));
            string componentName = ConvertTo(ref ReplacementCallSites.ToStringSite, GetMember(ref ReplacementCallSites.ItemValueSite, component, Strings.dkd(-281345224)));
            if (componentType != 1 && componentType != 3)
            {
                continue;
            }
            // A zero line count yields an empty string instead of asking the range indexer for
            // zero lines. The indexer is called with (1, lineCount), so lines are counted from 1.
            int lineCount = ConvertTo(ref ReplacementCallSites.CountToIntSite, GetMember(ref ReplacementCallSites.ItemLengthSite, GetMember(ref ReplacementCallSites.ItemOrdinalSite, component, Strings.dkd(-281345254)), Strings.dkd(-281345233)));
            string code = lineCount != 0
                ? ConvertTo(ref ReplacementCallSites.ExplicitStringSite, GetRange(ref ReplacementCallSites.SliceIndexSite, GetMember(ref ReplacementCallSites.IndexedTextSite, GetMember(ref ReplacementCallSites.ItemTextSite, component, Strings.dkd(-281345254)), Strings.dkd(-281345269), CSharpBinderFlags.ResultIndexed), 1, lineCount), CSharpBinderFlags.ConvertExplicit)
                : string.Empty;
            // Group 1 of this match is compared with moduleName below.
            Match marker = Regex.Match(code, Strings.dkd(-281342009));
            // A type 1 component whose text matches the pattern becomes a removal candidate. With
            // a blank moduleName every such component qualifies; otherwise group 1 must equal
            // moduleName, ignoring case. The continue keeps it from also being considered for
            // block removal.
            if (componentType == 1 && marker.Success && (string.IsNullOrWhiteSpace(moduleName) || string.Equals(marker.Groups[1].Value, moduleName, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(Tuple.Create(componentName, code, string.Empty, true));
                continue;
            }
            // With a blank moduleName, every remaining type 1 and type 3 component reaches block
            // removal. With a moduleName given, type 1 is excluded by the second clause, and type
            // 3 passes only when its name equals moduleName, ignoring case.
            if ((string.IsNullOrWhiteSpace(moduleName) || componentType != 3 || string.Equals(componentName, moduleName, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(moduleName) || componentType != 1))
            {
                // Type 3 and type 1 use different marker names. Malformed markers throw out of
                // RunReplacements here, before anything has been applied, because this is outside
                // the try.
                string patchedCode = RemoveMarkedBlock(code, componentType == 3 ? Strings.dkd(-281342107) : Strings.dkd(-281342091));
                if (patchedCode != code)
                {
                    candidates.Add(Tuple.Create(componentName, code, patchedCode, false));
                }
            }
        }

        // Outcome arrays are filled only by the apply loop; planned is filled for dry runs as
        // well.
        var patched = new JArray();
        var removed = new JArray();
        var results = new JArray();
        var failures = new JArray();
        var planned = new JArray();
        foreach (Tuple<string, string, string, bool> candidate in candidates)
        {
            // Every candidate is listed with one of two labels, chosen by whether it is a removal.
            planned.Add(new JObject
            {
                [Strings.dkd(-281342113)] = candidate.Item1,
                [Strings.dkd(-281342132)] = candidate.Item4 ? Strings.dkd(-281342188) : Strings.dkd(-281342159)
            });
        }
        // A dry run returns just the plan: no verifier call inside the loop, no re-read and no
        // delegate call.
        if (!dryRun)
        {
            foreach (Tuple<string, string, string, bool> candidate in candidates)
            {
                try
                {
                    // Called inside the try so that an exception from it is recorded as this
                    // candidate's failure and ends the loop.
                    InvokeStaticDiscarded(ref ReplacementCallSites.ProcessSite, typeof(DynamicStateVerifier), Strings.dkd(-281342195), project);
                    // The component is fetched again by name through a method on the same project
                    // member that was enumerated during the scan.
                    object component = InvokeWithText(ref ReplacementCallSites.MemberCallSite, GetMember(ref ReplacementCallSites.SourceMemberSite, project, Strings.dkd(-281345203)), Strings.dkd(-281345281), candidate.Item1);
                    int lineCount = ConvertTo(ref ReplacementCallSites.ResultCountSite, GetMember(ref ReplacementCallSites.ResultIndexSite, GetMember(ref ReplacementCallSites.ResultMemberSite, component, Strings.dkd(-281345254)), Strings.dkd(-281345233)));
                    string current = lineCount != 0
                        ? ConvertTo(ref ReplacementCallSites.ResultStringSite, GetRange(ref ReplacementCallSites.ResultSliceSite, GetMember(ref ReplacementCallSites.ResultIndexedSite, GetMember(ref ReplacementCallSites.ResultTextSite, component, Strings.dkd(-281345254)), Strings.dkd(-281345269), CSharpBinderFlags.ResultIndexed), 1, lineCount), CSharpBinderFlags.ConvertExplicit)
                        : string.Empty;
                    // The text must still equal what was scanned. If an earlier step or anything
                    // else changed it, the planned patch would be based on stale text, so the
                    // candidate fails and the loop stops.
                    if (current != candidate.Item2)
                    {
                        throw new InvalidOperationException(Strings.dkd(-281342224));
                    }
                    // Item4 chooses between whole removal and applying the precomputed replacement
                    // text.
                    JObject result = candidate.Item4 ? removeModule(candidate.Item1) : applyPatch(candidate.Item1, candidate.Item2, candidate.Item3);
                    // Results are appended before their outcome is checked, so results also
                    // contain the failing one.
                    results.Add(result);
                    // A failed result stops processing, so later candidates are never attempted. A
                    // removal whose result still carries the second flag as true is listed as
                    // removed even though it failed. The failure entry holds the whole result
                    // object.
                    if (!((bool?)result[Strings.dkd(-281345495)]).GetValueOrDefault())
                    {
                        if (candidate.Item4 && ((bool?)result[Strings.dkd(-281345509)]).GetValueOrDefault())
                        {
                            removed.Add(candidate.Item1);
                        }
                        failures.Add(new JObject
                        {
                            [Strings.dkd(-281342113)] = candidate.Item1,
                            [Strings.dkd(-281345527)] = result
                        });
                        break;
                    }
                    if (candidate.Item4)
                    {
                        removed.Add(candidate.Item1);
                    }
                    else
                    {
                        patched.Add(candidate.Item1);
                    }
                }
                catch (Exception ex)
                {
                    // Only the innermost exception's message is kept, and the loop stops just as
                    // it does for a failed result.
                    failures.Add(new JObject
                    {
                        [Strings.dkd(-281342113)] = candidate.Item1,
                        [Strings.dkd(-281342470)] = ex.GetBaseException().Message
                    });
                    break;
                }
            }
        }
        // In a dry run failures stays empty, so the success flag is always true there.
        return new JObject
        {
            [Strings.dkd(-281345495)] = failures.Count == 0,
            [Strings.dkd(-281342482)] = dryRun,
            [Strings.dkd(-281342249)] = planned,
            [Strings.dkd(-281342268)] = patched,
            [Strings.dkd(-281342287)] = removed,
            [Strings.dkd(-281342314)] = results,
            [Strings.dkd(-281342599)] = failures
        };
    }

    /// <summary>
    /// Replaces one module's text, in both the project and the file listed for it in the manifest
    /// under rootPath. expectedText must match the file's current content (with the normalisation
    /// below) and becomes the rollback text for the component. A backup of the file is written
    /// under rootPath before any change. The method returns only on success; every error path
    /// throws.
    /// </summary>
    internal static JObject ApplyFilePatch(object project, string rootPath, string workbookPath, string moduleName, string expectedText, string newText)
    {
        // Normalising the root first makes the later prefix check compare full paths.
        rootPath = Path.GetFullPath(rootPath);
        JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(rootPath, Strings.dkd(-281342312)), Encoding.UTF8));
        // Both paths are made full and compared ignoring case, so a manifest written for another
        // workbook is refused.
        if (!string.Equals(Path.GetFullPath((string)manifest[Strings.dkd(-281342349)]), Path.GetFullPath(workbookPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(Strings.dkd(-281342366));
        }
        JObject modules = manifest[Strings.dkd(-281342371)] as JObject;
        JToken entry = null;
        // The first entry matches either by its property key or by its name field, ignoring case.
        foreach (JProperty property in modules.Properties())
        {
            if (string.Equals(property.Name, moduleName, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)property.Value[Strings.dkd(-281345224)], moduleName, StringComparison.OrdinalIgnoreCase))
            {
                entry = property.Value;
                break;
            }
        }
        if (entry == null)
        {
            throw new InvalidOperationException(Strings.dkd(-281342385) + moduleName);
        }

        // The entry's path is resolved against the root. Its file name without extension must
        // equal moduleName, so an entry matched by its name field but pointing at a differently
        // named file is refused.
        string filePath = Path.GetFullPath(Path.Combine(rootPath, (string)entry[Strings.dkd(-281342430)]));
        if (!string.Equals(Path.GetFileNameWithoutExtension(filePath), moduleName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(Strings.dkd(-281342423));
        }
        // No other entry may carry the same path string. The raw manifest strings are compared
        // ignoring case, without resolving them first.
        foreach (JProperty property in modules.Properties())
        {
            if (property.Value != entry && string.Equals((string)property.Value[Strings.dkd(-281342430)], (string)entry[Strings.dkd(-281342430)], StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(Strings.dkd(-281342450));
            }
        }
        // Trailing separators are trimmed and exactly one is added back, so "C:\root\" and
        // "C:\root" both give the prefix "C:\root\". That prefix rejects "C:\rootX\a.txt", and
        // also the root itself.
        string trimmedRoot = rootPath.TrimEnd('\\', '/');
        if (!filePath.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(Strings.dkd(-281343517));
        }
        // Walks from the file up to the filesystem root, where GetDirectoryName returns null. Any
        // existing file or directory on that path with the ReparsePoint attribute causes a throw,
        // including directories above rootPath.
        for (string path = filePath; path != null; path = Path.GetDirectoryName(path))
        {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException(Strings.dkd(-281343522));
            }
        }

        string originalText = File.ReadAllText(filePath, Encoding.UTF8);
        // Before comparing, a leading BOM character is removed from the file text, the same string
        // replacement is applied to both texts, and trailing whitespace is trimmed. Differences of
        // only those kinds are therefore not treated as a mismatch.
        if (originalText.TrimStart('\uFEFF').Replace(Strings.dkd(-281343543), Strings.dkd(-281343554)).TrimEnd() != expectedText.Replace(Strings.dkd(-281343543), Strings.dkd(-281343554)).TrimEnd())
        {
            throw new InvalidOperationException(Strings.dkd(-281343578) + moduleName);
        }
        // A fresh GUID directory per call means earlier backups are never overwritten. The backup
        // is written before any change, so both error messages below can point to it.
        string backupDirectory = Path.Combine(rootPath, Strings.dkd(-281344348), Strings.dkd(-281343617), Guid.NewGuid().ToString(Strings.dkd(-281344380)));
        Directory.CreateDirectory(backupDirectory);
        File.WriteAllText(Path.Combine(backupDirectory, Path.GetFileName(filePath)), originalText, new UTF8Encoding(false));

        // The component is looked up by moduleName on the same project member that RunReplacements
        // uses.
        object codeModule = GetMember(ref FilePatchCallSites.OpenEntrySite, InvokeWithText(ref FilePatchCallSites.CombinePathSite, GetMember(ref FilePatchCallSites.SourceRootSite, project, Strings.dkd(-281345203)), Strings.dkd(-281345281), moduleName), Strings.dkd(-281345254));
        try
        {
            // The component is changed before the file. Its existing lines are cleared with a (1,
            // count) range call, skipped when it is empty, and then newText is added only if it is
            // non-empty.
            int lineCount = ConvertTo(ref FilePatchCallSites.EntryCountConvertSite, GetMember(ref FilePatchCallSites.EntryCountSite, codeModule, Strings.dkd(-281345233)));
            if (lineCount > 0)
            {
                InvokeWithRange(ref FilePatchCallSites.InsertLinesSite, codeModule, Strings.dkd(-281343660), 1, lineCount);
            }
            if (newText.Length > 0)
            {
                InvokeWithTextDiscarded(ref FilePatchCallSites.SetTextSite, codeModule, Strings.dkd(-281343678), newText);
            }
            // Written without a BOM, whatever the original file had.
            File.WriteAllText(filePath, newText, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            // Rollback clears whatever lines the component now holds and puts expectedText back
            // into it. The file is restored to originalText exactly as it was read.
            try
            {
                int lineCount = ConvertTo(ref FilePatchCallSites.BodyCountSite, GetMember(ref FilePatchCallSites.BodyMemberSite, codeModule, Strings.dkd(-281345233)));
                if (lineCount > 0)
                {
                    InvokeWithRange(ref FilePatchCallSites.InsertBodySite, codeModule, Strings.dkd(-281343660), 1, lineCount);
                }
                if (expectedText.Length > 0)
                {
                    InvokeWithTextDiscarded(ref FilePatchCallSites.SetBodySite, codeModule, Strings.dkd(-281343678), expectedText);
                }
                File.WriteAllText(filePath, originalText, new UTF8Encoding(false));
            }
            catch (Exception restoreError)
            {
                // If the rollback itself fails, the message carries the backup directory and the
                // restore error, with the original exception as the inner exception.
                throw new IOException(Strings.dkd(-281343682) + backupDirectory + Strings.dkd(-281343715) + restoreError.Message, ex);
            }
            // Even after a successful rollback the call still throws, so the caller never mistakes
            // a rolled-back attempt for success.
            throw new IOException(Strings.dkd(-281343742) + backupDirectory, ex);
        }
        return new JObject
        {
            [Strings.dkd(-281345495)] = true,
            [Strings.dkd(-281342113)] = moduleName,
            [Strings.dkd(-281343767)] = true,
            [Strings.dkd(-281343808)] = backupDirectory
        };
    }

    /// <summary>
    /// Builds argument info without a name; every call site in this class passes positional
    /// arguments only.
    /// </summary>
    private static CSharpArgumentInfo Arg(CSharpArgumentInfoFlags flags)
    {
        return CSharpArgumentInfo.Create(flags, null);
    }

    /// <summary>
    /// Each dynamic helper creates its call site on first use and stores it through ref into the
    /// caller's static field, so later calls reuse the site's binding cache. After creation the
    /// name and flags arguments are ignored, so each field must only ever serve one member name.
    /// </summary>
    private static object GetMember(ref CallSite<Func<CallSite, object, object>> site, object target, string name, CSharpBinderFlags flags = CSharpBinderFlags.None)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(flags, name, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.None) }));
        }
        return site.Target(site, target);
    }

    /// <summary>
    /// Binds a conversion to T; ConvertExplicit is passed for the string results of the range
    /// indexer.
    /// </summary>
    private static T ConvertTo<T>(ref CallSite<Func<CallSite, object, T>> site, object value, CSharpBinderFlags flags = CSharpBinderFlags.None)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, T>>.Create(Binder.Convert(flags, typeof(T), typeof(PatchUtilities)));
        }
        return site.Target(site, value);
    }

    /// <summary>
    /// Evaluates a dynamic value as a condition, the way an if statement does.
    /// </summary>
    private static bool IsTrue(ref CallSite<Func<CallSite, object, bool>> site, object value)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.None) }));
        }
        return site.Target(site, value);
    }

    /// <summary>
    /// The left operand is always bound as dynamic. The right operand's flags come from the caller:
    /// Constant for the null literal, and UseCompileTimeType with Constant for the integer 0.
    /// </summary>
    private static object Binary<TRight>(ref CallSite<Func<CallSite, object, TRight, object>> site, ExpressionType operation, CSharpBinderFlags flags, CSharpArgumentInfoFlags rightFlags, object left, TRight right)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, TRight, object>>.Create(Binder.BinaryOperation(flags, operation, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.None), Arg(rightFlags) }));
        }
        return site.Target(site, left, right);
    }

    /// <summary>
    /// The Type argument is flagged IsStaticType, so the binder calls a static member of that type,
    /// such as Convert, instead of a method on the Type object.
    /// </summary>
    private static object InvokeStatic(ref CallSite<Func<CallSite, Type, object, object>> site, Type type, string name, object argument)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType), Arg(CSharpArgumentInfoFlags.None) }));
        }
        return site.Target(site, type, argument);
    }

    /// <summary>
    /// The same static call as InvokeStatic, bound with ResultDiscarded because the return value is
    /// not used.
    /// </summary>
    private static void InvokeStaticDiscarded(ref CallSite<Action<CallSite, Type, object>> site, Type type, string name, object argument)
    {
        if (site == null)
        {
            site = CallSite<Action<CallSite, Type, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, name, null, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType), Arg(CSharpArgumentInfoFlags.None) }));
        }
        site.Target(site, type, argument);
    }

    /// <summary>
    /// The string argument keeps its compile-time type, so overloads are chosen as for a string
    /// rather than from its runtime value.
    /// </summary>
    private static object InvokeWithText(ref CallSite<Func<CallSite, object, string, object>> site, object target, string name, string argument)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, string, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.None), Arg(CSharpArgumentInfoFlags.UseCompileTimeType) }));
        }
        return site.Target(site, target, argument);
    }

    /// <summary>
    /// Like InvokeWithText, but bound with ResultDiscarded for calls whose return value is unused.
    /// </summary>
    private static void InvokeWithTextDiscarded(ref CallSite<Action<CallSite, object, string>> site, object target, string name, string argument)
    {
        if (site == null)
        {
            site = CallSite<Action<CallSite, object, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, name, null, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.None), Arg(CSharpArgumentInfoFlags.UseCompileTimeType) }));
        }
        site.Target(site, target, argument);
    }

    /// <summary>
    /// The first integer is flagged as a constant because callers always pass the literal 1.
    /// </summary>
    private static void InvokeWithRange(ref CallSite<Action<CallSite, object, int, int>> site, object target, string name, int first, int count)
    {
        if (site == null)
        {
            site = CallSite<Action<CallSite, object, int, int>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, name, null, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.None), Arg(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant), Arg(CSharpArgumentInfoFlags.UseCompileTimeType) }));
        }
        site.Target(site, target, first, count);
    }

    /// <summary>
    /// Binds a two-argument indexer. Callers pass (1, lineCount) to read a whole component's text.
    /// </summary>
    private static object GetRange(ref CallSite<Func<CallSite, object, int, int, object>> site, object target, int first, int count)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, int, int, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(PatchUtilities), new[] { Arg(CSharpArgumentInfoFlags.None), Arg(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant), Arg(CSharpArgumentInfoFlags.UseCompileTimeType) }));
        }
        return site.Target(site, target, first, count);
    }

    /// <summary>
    /// One field per dynamic call location in RunReplacements. Each starts null and is filled by a
    /// helper on first use. Reusing a field for a different member name or operation would silently
    /// keep the first binding.
    /// </summary>
    private static class ReplacementCallSites
    {
        public static CallSite<Func<CallSite, object, object, object>> EqualitySite;
        public static CallSite<Func<CallSite, object, object>> StatusGetSite;
        public static CallSite<Func<CallSite, Type, object, object>> ConvertInvokeSite;
        public static CallSite<Func<CallSite, object, int, object>> NotEqualZeroSite;
        public static CallSite<Func<CallSite, object, object, object>> OrSite;
        public static CallSite<Func<CallSite, object, bool>> NotTruthySite;
        public static CallSite<Func<CallSite, object, bool>> TruthySite;
        public static CallSite<Action<CallSite, Type, object>> ProcessInputSite;
        public static CallSite<Func<CallSite, object, object>> ItemFieldSite;
        public static CallSite<Func<CallSite, Type, object, object>> ItemConvertSite;
        public static CallSite<Func<CallSite, object, int>> ToIntSite;
        public static CallSite<Func<CallSite, object, object>> ItemValueSite;
        public static CallSite<Func<CallSite, object, string>> ToStringSite;
        public static CallSite<Func<CallSite, object, object>> ItemOrdinalSite;
        public static CallSite<Func<CallSite, object, object>> ItemLengthSite;
        public static CallSite<Func<CallSite, object, int>> CountToIntSite;
        public static CallSite<Func<CallSite, object, object>> ItemTextSite;
        public static CallSite<Func<CallSite, object, object>> IndexedTextSite;
        public static CallSite<Func<CallSite, object, int, int, object>> SliceIndexSite;
        public static CallSite<Func<CallSite, object, string>> ExplicitStringSite;
        public static CallSite<Func<CallSite, object, object>> EnumerableSourceSite;
        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableSite;
        public static CallSite<Action<CallSite, Type, object>> ProcessSite;
        public static CallSite<Func<CallSite, object, object>> SourceMemberSite;
        public static CallSite<Func<CallSite, object, string, object>> MemberCallSite;
        public static CallSite<Func<CallSite, object, object>> ResultMemberSite;
        public static CallSite<Func<CallSite, object, object>> ResultIndexSite;
        public static CallSite<Func<CallSite, object, int>> ResultCountSite;
        public static CallSite<Func<CallSite, object, object>> ResultTextSite;
        public static CallSite<Func<CallSite, object, object>> ResultIndexedSite;
        public static CallSite<Func<CallSite, object, int, int, object>> ResultSliceSite;
        public static CallSite<Func<CallSite, object, string>> ResultStringSite;
    }

    /// <summary>
    /// Call-site fields for ApplyFilePatch. The rollback path has its own fields, separate from the
    /// forward path, so each call location keeps its own site.
    /// </summary>
    private static class FilePatchCallSites
    {
        public static CallSite<Func<CallSite, object, object>> SourceRootSite;
        public static CallSite<Func<CallSite, object, string, object>> CombinePathSite;
        public static CallSite<Func<CallSite, object, object>> OpenEntrySite;
        public static CallSite<Func<CallSite, object, object>> EntryCountSite;
        public static CallSite<Func<CallSite, object, int>> EntryCountConvertSite;
        public static CallSite<Action<CallSite, object, int, int>> InsertLinesSite;
        public static CallSite<Action<CallSite, object, string>> SetTextSite;
        public static CallSite<Func<CallSite, object, object>> BodyMemberSite;
        public static CallSite<Func<CallSite, object, int>> BodyCountSite;
        public static CallSite<Action<CallSite, object, int, int>> InsertBodySite;
        public static CallSite<Action<CallSite, object, string>> SetBodySite;
    }
}
