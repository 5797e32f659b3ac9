using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Runtime.CompilerServices;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// Tries the editor's active context and returns null on any failure. Only the returned
        /// module escapes the scope; every other tracked reference is released when the scope is
        /// disposed.
        /// </summary>
        private object GetActiveCodeModule()
        {
            using (ResourceScope scope = new ResourceScope())
            {
                try
                {
                    object scoped = InvokeDynamicStatic(ref TypeBindingSites.ActivateType, -281456544, typeof(ResourceScope), hostObject);
                    object target = InvokeDynamicStatic(ref TypeBindingSites.ResolveType, -281456515, typeof(DynamicCallSiteCache), scoped);
                    // A null target short-circuits here, so the member is never read from null.
                    object owner = target == null ? null : ReadDynamicMember(ref TypeBindingSites.ReadTypeName, -281401207, target);
                    if (owner == null)
                    {
                        return null;
                    }
                    object pane = null;
                    try
                    {
                        // Nested read; if either level throws, the exception is swallowed and pane
                        // stays null.
                        pane = scope.Track(ReadDynamicMember(ref TypeBindingSites.ReadTypeCode, -281401454, ReadDynamicMember(ref TypeBindingSites.ReadTypeInfo, -281401207, target)));
                    }
                    catch
                    {
                    }
                    if (pane == null)
                    {
                        return null;
                    }
                    try
                    {
                        object module = scope.Track(ReadDynamicMember(ref TypeBindingSites.ReadTypeSize, -281296773, pane));
                        if (module != null)
                        {
                            try
                            {
                                // The result is discarded, and a failure here still lets the
                                // module be returned.
                                ReadDynamicMember(ref TypeBindingSites.ReadTypeKind, -281293486, pane);
                            }
                            catch
                            {
                            }
                            // Detached so disposing the scope does not release it; the caller owns
                            // this reference.
                            return scope.Detach(module);
                        }
                    }
                    catch
                    {
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Fallback through the main window. Nothing here is tracked by a ResourceScope, so
        /// intermediate references are not released by this method.
        /// </summary>
        private object GetActiveFirstCodeModule()
        {
            try
            {
                // If any read below throws, this stays IntPtr.Zero, and that zero still goes to
                // FromWindowHandle.
                IntPtr num = IntPtr.Zero;
                try
                {
                    if (InteropValueSites.GetSizeOf == null)
                    {
                        InteropValueSites.GetSizeOf = CallSite<Func<CallSite, Type, object, IntPtr>>.Create(Binder.InvokeConstructor(CSharpBinderFlags.None, typeof(VbaModuleManager), new[]
                        {
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }));
                    }
                    object window = ReadDynamicMember(ref InteropValueSites.ReadTag, -281311430, hostObject);
                    // Builds an IntPtr from the dynamic value through a constructor call bound at
                    // run time.
                    num = InteropValueSites.GetSizeOf.Target(InteropValueSites.GetSizeOf, typeof(IntPtr), ReadDynamicMember(ref InteropValueSites.ReadHeader, -281311459, window));
                }
                catch
                {
                }
                DynamicCallSites5.ContextState component = DynamicCallSites5.FindRunningObjectByWindow(num);
                if (component?.PrimaryValue == null)
                {
                    return null;
                }
                object pane = null;
                try
                {
                    pane = ReadDynamicMember(ref InteropValueSites.ReadLength, -281401457, component.PrimaryValue);
                }
                catch
                {
                }
                if (pane == null)
                {
                    return null;
                }
                try
                {
                    // These are the same member ids as the active-context path, so both paths read
                    // the module the same way.
                    object module = ReadDynamicMember(ref InteropValueSites.ReadPayload, -281296773, pane);
                    if (module != null)
                    {
                        try
                        {
                            ReadDynamicMember(ref InteropValueSites.ReadOffset, -281293486, pane);
                        }
                        catch
                        {
                        }
                        return module;
                    }
                }
                catch
                {
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The site is bound on the first call and written back through ref, so later calls reuse
        /// that binding.
        /// </summary>
        private static object ReadDynamicMember(ref CallSite<Func<CallSite, object, object>> site, int nameId, object target)
        {
            if (site == null)
            {
                site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, StringTable.Get(nameId), typeof(VbaModuleManager), new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
            }
            return site.Target(site, target);
        }

        /// <summary>
        /// The Type argument is bound as a static receiver, so this calls a static method on that
        /// type.
        /// </summary>
        private static object InvokeDynamicStatic(ref CallSite<Func<CallSite, Type, object, object>> site, int nameId, Type type, object argument)
        {
            if (site == null)
            {
                site = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, StringTable.Get(nameId), null, typeof(VbaModuleManager), new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
            }
            return site.Target(site, type, argument);
        }
    }
}
