/*
 * Helpers for the partial exporter class that reach properties and methods of objects whose types
 * are only known at run time, using C# runtime binder call sites. FindMatchingItem and
 * ReadFirstElement register intermediate objects with a DynamicSource and dispose it in a finally
 * block, so its cleanup runs whether they return or throw. Member names come from Strings.dkd
 * lookups rather than literals.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComponentExporter
{
    /// <summary>
    /// Scans a collection member of owner for an item whose name member matches target. Each item
    /// is tried first with dynamic ==, then by comparing one string member of both sides
    /// case-insensitively. Returns null when either argument is null or nothing matches.
    /// </summary>
    private object FindMatchingItem(object owner, object target)
    {
        DynamicSource source = new DynamicSource();
        try
        {
            if ((dynamic)owner == null || (dynamic)target == null)
            {
                return null;
            }
            foreach (object item in source.Enumerate(GetLateBoundMember(owner, Strings.dkd(-281296735))))
            {
                // Any exception while handling one item skips that item, so one bad element does
                // not stop the scan.
                try
                {
                    object name = source.Track(GetLateBoundMember(item, Strings.dkd(-281296773)));
                    if ((dynamic)name == null)
                    {
                        continue;
                    }
                    // == can throw when the operand types have no usable operator; swallowing that
                    // lets the string comparison below still run.
                    try
                    {
                        if ((dynamic)name == (dynamic)target)
                        {
                            return source.Detach(item);
                        }
                    }
                    catch
                    {
                    }
                    string nameText = (string)(dynamic)GetLateBoundMember(name, Strings.dkd(-281345224));
                    if (string.Equals(nameText, (string)(dynamic)GetLateBoundMember(target, Strings.dkd(-281345224)), StringComparison.OrdinalIgnoreCase))
                    {
                        return source.Detach(item);
                    }
                }
                catch
                {
                }
            }
            return null;
        }
        finally
        {
            ((IDisposable)source).Dispose();
        }
    }

    /// <summary>
    /// Two prefix values are returned unchanged whatever value holds. A blank value wraps the
    /// prefix itself. An already-wrapped trimmed value is returned as is, so repeated calls do not
    /// wrap twice.
    /// </summary>
    private string WrapWithPrefix(string prefix, string value)
    {
        if (prefix.Equals(Strings.dkd(-281296557), StringComparison.OrdinalIgnoreCase) || prefix.Equals(Strings.dkd(-281384641), StringComparison.OrdinalIgnoreCase))
        {
            return prefix;
        }
        if (string.IsNullOrWhiteSpace(value))
        {
            return prefix + Strings.dkd(-281331899) + prefix + Strings.dkd(-281341390);
        }
        string trimmed = value.Trim();
        if (trimmed.StartsWith(prefix + Strings.dkd(-281331899), StringComparison.OrdinalIgnoreCase) && trimmed.EndsWith(Strings.dkd(-281341390), StringComparison.Ordinal))
        {
            return trimmed;
        }
        return prefix + Strings.dkd(-281331899) + trimmed + Strings.dkd(-281341390);
    }

    private string ReadFirstElement(object owner)
    {
        DynamicSource source = new DynamicSource();
        try
        {
            object collection = source.Track(GetLateBoundMember(owner, Strings.dkd(-281345254)));
            // An empty collection yields string.Empty without touching the indexer.
            if ((dynamic)GetLateBoundMember(collection, Strings.dkd(-281345233)) > 0)
            {
                dynamic indexed = GetLateBoundMember(collection, Strings.dkd(-281345269), CSharpBinderFlags.ResultIndexed);
                // The indexer takes two arguments, 1 and the count read again; with a count of 3
                // this is indexed[1, 3].
                return indexed[1, (dynamic)GetLateBoundMember(collection, Strings.dkd(-281345233))];
            }
            return string.Empty;
        }
        finally
        {
            ((IDisposable)source).Dispose();
        }
    }

    private string InvokeStringMember(object owner)
    {
        // Reads one member, calls a parameterless method on it, and converts the result
        // dynamically to string, which fails at run time if the result is not convertible.
        return (dynamic)InvokeLateBoundMember(GetLateBoundMember(owner, Strings.dkd(-281345310)), Strings.dkd(-281333359));
    }

    /// <summary>
    /// Builds a new call site on every call, with ComponentExporter as the access context. Passing
    /// ResultIndexed lets the result be used as an indexer.
    /// </summary>
    private static object GetLateBoundMember(object target, string memberName, CSharpBinderFlags flags = CSharpBinderFlags.None)
    {
        CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
            Binder.GetMember(flags, memberName, typeof(ComponentExporter), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        return site.Target(site, target);
    }

    private static object InvokeLateBoundMember(object target, string memberName)
    {
        CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.None, memberName, null, typeof(ComponentExporter), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        return site.Target(site, target);
    }
}
