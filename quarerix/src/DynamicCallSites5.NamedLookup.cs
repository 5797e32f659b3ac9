using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

#pragma warning disable RCS1234
#pragma warning disable S1481

internal sealed partial class DynamicCallSites5
{
    /// <summary>
    /// Searches three places in order and returns the first member value read: the instance found
    /// from the window, then the active object, then every running object. Returns null on a blank
    /// name, when nothing matches, or when any step throws.
    /// </summary>
    internal static object ResolveNamedValue(string name, nint windowHandle)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        string itemName;
        try
        {
            object activeObject;
            ContextState context;
            object found, foundInActive, runningObject;
            // A zero handle skips the window stage.
            if (windowHandle != IntPtr.Zero)
            {
                try
                {
                    context = FindRunningObjectByWindow(windowHandle);
                    object primary = context?.PrimaryValue;

                    if (primary != null)
                    {
                        string matchedName = null;
                        found = InvokeNamedLookup(Strings.dkd(-281459060), primary, name, ref matchedName);

                        if (found != null)
                        {
                            try
                            {
                                // If this read throws, the search moves on to the next stage
                                // instead of failing.
                                return GetDynamicMember(found, Strings.dkd(-281296773));
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            activeObject = GetActiveObjectFromProgIds();
            if (activeObject != null)
            {
                string activeMatchedName = null;
                foundInActive = InvokeNamedLookup(Strings.dkd(-281459085), activeObject, name, ref activeMatchedName);

                if (foundInActive != null)
                {
                    try
                    {
                        return GetDynamicMember(foundInActive, Strings.dkd(-281296773));
                    }
                    catch
                    {
                    }
                }
            }
            // Each instance has its own try block, so one that throws does not end the scan of the
            // rest.
            foreach (var entry in EnumerateRunningObjects())
            {
                try
                {
                    runningObject = entry.Item1;
                    IEnumerable items = GetDynamicMember(runningObject, Strings.dkd(-281399501));

                    foreach (object item in items)
                    {
                        try
                        {
                            itemName = null;
                            try
                            {
                                itemName = GetDynamicMember(item, Strings.dkd(-281293486)) as string;
                            }
                            catch
                            {
                            }

                            // Items with no readable name are skipped.
                            if (string.IsNullOrEmpty(itemName))
                            {
                                continue;
                            }

                            // A full-path match or a bare file-name match both count. The first
                            // item found in enumeration order wins.
                            if (PathResolver.ArePathsEquivalent(itemName, name) || PathResolver.AreSameFileName(itemName, name))
                            {
                                try
                                {
                                    return GetDynamicMember(item, Strings.dkd(-281296773));
                                }
                                catch
                                {
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Binds the call as a static method on this class, with the source object as its first
    /// argument. The last argument is passed by reference.
    /// </summary>
    private static object InvokeNamedLookup(string methodName, object source, string name, ref string matchedName)
    {
        var site = CallSite<MapHandler<CallSite, Type, object, string, string, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(DynamicCallSites5), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsOut, null)
            }));
        return site.Target(site, typeof(DynamicCallSites5), source, name, ref matchedName);
    }

    /// <summary>
    /// Reads the member late-bound. The runtime binder throws if the target has no such member.
    /// </summary>
    private static dynamic GetDynamicMember(object target, string memberName)
    {
        var site = CallSite<Func<CallSite, object, object>>.Create(
            Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(DynamicCallSites5), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        return site.Target(site, target);
    }
}
