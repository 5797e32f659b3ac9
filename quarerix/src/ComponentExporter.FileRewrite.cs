/*
 * Synchronises the modules of a VBA project with files on disk through late binding, returning
 * whether anything changed. TryRewriteProjectFiles finds the project for projectPath, walks its
 * components and, for each one, decides from late-bound checks on a derived file path whether to
 * skip it, make one own-member call, or compare normalised text and rewrite the file. The private
 * helpers build C# runtime-binder call sites, so every member is named by a Strings.Get value and
 * resolved at run time. The moduleManager field is created once and reused by later calls.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using quarerix;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComponentExporter {
    public bool TryRewriteProjectFiles() {
        // Fails fast without touching COM when the exporter is disposed, has no project path, or
        // has no application.
        bool unavailable = disposed || string.IsNullOrEmpty(projectPath);
        if (unavailable || application == null) {
            return false;
        }

        using (var source = new DynamicSource()) {
            try {
                // Created lazily and kept in the field, so later calls reuse the same manager.
                if (moduleManager == null) {
                    moduleManager = new VbaModuleManager(application);
                }

                // Objects registered with source are held until the using block ends, which is
                // after the loop and after any return.
                object project = source.Track(moduleManager.FindProjectByPath(projectPath));
                if (project == null) {
                    return false;
                }

                bool changed = false;
                foreach (object component in source.TrackEach(GetMember(project, Strings.Get(-281345203)))) {
                    // The empty catch scopes a failure to one component, so the remaining
                    // components are still processed.
                    try {
                        // The string cast runs only for its side effect: a non-string member value
                        // throws here and skips the component.
                        _ = (string)GetMember(component, Strings.Get(-281345224));
                        object code = InvokeOwn(Strings.Get(-281383057), component);
                        object normalizedCode = InvokeOwn(Strings.Get(-281383086), code);
                        object filePath = InvokeOwn(Strings.Get(-281383079), component);

                        if (InvokeStatic(typeof(string), Strings.Get(-281409775), filePath)) {
                            continue;
                        }

                        if (!InvokeStatic(typeof(File), Strings.Get(-281383784), filePath)) {
                            // Only a true result from this call counts as a change.
                            if (InvokeOwn(Strings.Get(-281383092), component)) {
                                changed = true;
                            }
                            continue;
                        }

                        if (InvokeStatic(typeof(File), Strings.Get(-281383784), filePath)) {
                            object existing = InvokeStatic(typeof(File), Strings.Get(-281383117), filePath, new UTF8Encoding(false));
                            object normalizedExisting = InvokeOwn(Strings.Get(-281383135), existing);
                            // Dynamic inequality compares the normalised forms, so the file is
                            // rewritten only when they differ, and then with the unnormalised
                            // code.
                            if ((dynamic)normalizedExisting != normalizedCode) {
                                CallStatic(typeof(File), Strings.Get(-281281584), filePath, code, new UTF8Encoding(false));
                                CallOwn(Strings.Get(-281383148), component, filePath);
                                changed = true;
                            }
                        }
                    } catch (Exception) {
                    }
                }
                return changed;
            } catch (Exception) {
                // A failure outside the per-component catch, such as the project lookup, returns
                // false even if earlier components were already changed.
                return false;
            }
        }
    }

    private static dynamic GetMember(object target, string name) {
        // A new call site is built on every call, with ComponentExporter as the binding context
        // for member accessibility.
        var site = CallSite<Func<CallSite, object, object>>.Create(
            Binder.GetMember(CSharpBinderFlags.None, name, typeof(ComponentExporter), new[] {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        return site.Target(site, target);
    }

    private dynamic InvokeOwn(string name, object argument) {
        // InvokeSimpleName with a compile-time-typed receiver binds the name against
        // ComponentExporter itself, as an unqualified call would, so private members resolve.
        var site = CallSite<Func<CallSite, ComponentExporter, object, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName, name, null, typeof(ComponentExporter), new[] {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        return site.Target(site, this, argument);
    }

    private static dynamic InvokeStatic(Type type, string name, object argument) {
        // IsStaticType makes the binder treat the first argument as the type whose static member
        // is called, and the argument is matched by its runtime type.
        var site = CallSite<Func<CallSite, Type, object, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ComponentExporter), new[] {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        return site.Target(site, type, argument);
    }

    private static dynamic InvokeStatic(Type type, string name, object argument, UTF8Encoding encoding) {
        // The encoding is bound by its compile-time type UTF8Encoding, while the second argument
        // is matched by its runtime type.
        var site = CallSite<Func<CallSite, Type, object, UTF8Encoding, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ComponentExporter), new[] {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
            }));
        return site.Target(site, type, argument, encoding);
    }

    private static void CallStatic(Type type, string name, object first, object second, UTF8Encoding encoding) {
        // ResultDiscarded with an Action site lets this bind to static methods that return void.
        var site = CallSite<Action<CallSite, Type, object, object, UTF8Encoding>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, name, null, typeof(ComponentExporter), new[] {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
            }));
        site.Target(site, type, first, second, encoding);
    }
}
