/*
 * Writes queued component snapshots to disk after a quiet period, and resolves export paths and
 * calls through late-bound operations on a dynamic host object model. EvictExpired waits until
 * every queued entry's last sync is older than cacheLifetime. It then empties the entries
 * dictionary under syncLock and handles each item outside the lock, sending kind 3 items to
 * TryReadEntry and the rest to WriteSynchronized. WriteFile stores each written item's hash and
 * write time in contentHashes and lastSyncTimes under syncLock, and EvictExpired reads those same
 * times. Dynamic call sites are created on first use and kept in static caches, so later calls
 * reuse their binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComponentExporter
{
    /// <summary>
    /// Call sites used only by ResolvePath; each stays null until its first use and is reused after
    /// that.
    /// </summary>
    private static class PathBinderCache
    {
        public static CallSite<Func<CallSite, object, object>> NameGetter;
        public static CallSite<Func<CallSite, object, string>> NameReader;
        public static CallSite<Func<CallSite, object, object>> KindGetter;
        public static CallSite<Func<CallSite, object, int>> KindReader;
        public static CallSite<Func<CallSite, ComponentExporter, object, object>> DesignerLookup;
        public static CallSite<WriteHandler<CallSite, object, string, string>> PrefixResolver;
    }

    private static CSharpArgumentInfo ArgInfo(CSharpArgumentInfoFlags flags)
    {
        return CSharpArgumentInfo.Create(flags, null);
    }

    /// <summary>
    /// Builds a site that reads the named property from any object at runtime, bound in the context
    /// of ComponentExporter so that type's member access rules apply.
    /// </summary>
    private static CallSite<Func<CallSite, object, object>> CreateMemberSite(string memberName)
    {
        return CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(
            CSharpBinderFlags.None, memberName, typeof(ComponentExporter),
            new[] { ArgInfo(CSharpArgumentInfoFlags.None) }));
    }

    /// <summary>
    /// With ConvertExplicit the site acts like a cast such as (int)value, while None allows only
    /// implicit conversions.
    /// </summary>
    private static CallSite<Func<CallSite, object, T>> CreateConvertSite<T>(CSharpBinderFlags flags)
    {
        return CallSite<Func<CallSite, object, T>>.Create(Binder.Convert(flags, typeof(T), typeof(ComponentExporter)));
    }

    private void EvictExpired()
    {
        // The first wait is 250 ms while the probe cooldown is active and 500 ms otherwise.
        Thread.Sleep(IsProbeCooldownActive() ? 250 : 500);
        if (IsHoldActive())
            return;

        List<CacheItem> buffersToSave;
        // Sleeps until the longest remaining lifetime among the entries has passed, then checks
        // again, because entries may be synced again during the sleep. For example, with a 2000 ms
        // lifetime and one entry synced 1500 ms ago, remainingMs is 500, so the loop sleeps 500
        // ms.
        while (true)
        {
            int delayMs = 0;
            lock (syncLock)
            {
                if (disposed)
                    return;

                foreach (var info in entries.Values)
                {
                    var vbaPath = info.GetProjectName();
                    DateTime updatedAt;
                    // An entry with no recorded sync time adds no delay.
                    if (!lastSyncTimes.TryGetValue(vbaPath, out updatedAt))
                        continue;

                    var elapsedMs = (DateTime.Now - updatedAt).TotalMilliseconds;
                    var remainingMs = (int)Math.Ceiling(cacheLifetime.TotalMilliseconds - elapsedMs);
                    if (remainingMs > delayMs)
                        delayMs = remainingMs;
                }

                // delayMs starts at 0, so this branch is taken when every entry has expired, has
                // no sync time, or there are no entries. The entries are copied and cleared under
                // the lock so the slow writes below run without holding syncLock.
                if (delayMs <= 0)
                {
                    buffersToSave = new List<CacheItem>(entries.Values);
                    entries.Clear();
                    break;
                }
            }

            Thread.Sleep(delayMs);
            if (IsHoldActive())
                return;
        }

        foreach (var info in buffersToSave)
        {
            // Items skipped here are not put back, because entries has already been cleared.
            if (IsHoldActive())
                continue;

            // An exception from one item is swallowed so the remaining items are still handled.
            try
            {
                var vbaPath = info.GetProjectName();
                if (WasRecentlyHandled(vbaPath))
                    continue;

                // Kind 3 items get no file write; when TryReadEntry succeeds, only the hash and
                // sync time are recorded, the same way WriteFile records them.
                if (info.GetProjectId() == 3)
                {
                    if (!TryReadEntry(info.GetProjectName()))
                        continue;

                    lock (syncLock)
                    {
                        contentHashes[vbaPath] = info.GetModuleKind();
                        lastSyncTimes[vbaPath] = DateTime.Now;
                    }
                    continue;
                }

                // The accessors are passed in WriteSynchronized's order: key, content, hash, path.
                WriteSynchronized(info.GetProjectName(), info.GetModuleName(), info.GetModuleKind(), info.GetProjectPath());
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Finds the host project whose file path is equivalent to projectPath, then that project's
    /// kind 3 component named moduleName, and passes it to a late-bound method on this instance.
    /// Returns true only when that call is made. It returns false if a precondition fails, no match
    /// is found, or a hold or disabled sync is seen just before the call.
    /// </summary>
    private bool TryReadEntry(string moduleName)
    {
        if (IsHoldActive() || SyncDisabled || application == null || string.IsNullOrWhiteSpace(projectPath))
            return false;

        using (var source = new DynamicSource())
        {
            if (BinderCache.ObjectProbe == null)
                BinderCache.ObjectProbe = CreateMemberSite(Strings.Get(-281298386));

            foreach (object project in source.Enumerate(BinderCache.ObjectProbe.Target(BinderCache.ObjectProbe, (object)application)))
            {
                string fileName;
                // A project whose path property cannot be read or converted to a string is
                // skipped, so the search does not stop.
                try
                {
                    if (BinderCache.TextGetter == null)
                        BinderCache.TextGetter = CreateConvertSite<string>(CSharpBinderFlags.None);
                    if (BinderCache.ValueGetter == null)
                        BinderCache.ValueGetter = CreateMemberSite(Strings.Get(-281401519));
                    fileName = BinderCache.TextGetter.Target(BinderCache.TextGetter,
                        BinderCache.ValueGetter.Target(BinderCache.ValueGetter, project));
                }
                catch
                {
                    continue;
                }

                // Uses PathResolver's equivalence check rather than plain string equality.
                if (!PathResolver.ArePathsEquivalent(fileName, projectPath))
                    continue;

                if (BinderCache.ObjectInvoker == null)
                    BinderCache.ObjectInvoker = CreateMemberSite(Strings.Get(-281345203));

                foreach (object component in source.Enumerate(BinderCache.ObjectInvoker.Target(BinderCache.ObjectInvoker, project)))
                {
                    if (BinderCache.TextReader == null)
                        BinderCache.TextReader = CreateConvertSite<string>(CSharpBinderFlags.ConvertExplicit);
                    if (BinderCache.ObjectGetter == null)
                        BinderCache.ObjectGetter = CreateMemberSite(Strings.Get(-281345224));
                    string componentName = BinderCache.TextReader.Target(BinderCache.TextReader,
                        BinderCache.ObjectGetter.Target(BinderCache.ObjectGetter, component));
                    // The != comparison is ordinal and case-sensitive.
                    if (componentName != moduleName)
                        continue;

                    if (BinderCache.CountReader == null)
                        BinderCache.CountReader = CreateConvertSite<int>(CSharpBinderFlags.ConvertExplicit);
                    if (BinderCache.ObjectConverter == null)
                        BinderCache.ObjectConverter = CreateMemberSite(Strings.Get(-281345310));
                    int componentKind = BinderCache.CountReader.Target(BinderCache.CountReader,
                        BinderCache.ObjectConverter.Target(BinderCache.ObjectConverter, component));
                    if (componentKind != 3)
                        continue;

                    // Checked again right before the call because the state can change during the
                    // enumeration.
                    if (IsHoldActive() || SyncDisabled)
                        return false;

                    if (BinderCache.BridgeSetter == null)
                    {
                        // InvokeSimpleName binds the call like an unqualified call made inside
                        // ComponentExporter. The receiver's compile-time type is used, while the
                        // component argument binds on its runtime type.
                        BinderCache.BridgeSetter = CallSite<Action<CallSite, ComponentExporter, object>>.Create(Binder.InvokeMember(
                            CSharpBinderFlags.InvokeSimpleName | CSharpBinderFlags.ResultDiscarded,
                            Strings.Get(-281384520), null, typeof(ComponentExporter),
                            new[] { ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType), ArgInfo(CSharpArgumentInfoFlags.None) }));
                    }
                    BinderCache.BridgeSetter.Target(BinderCache.BridgeSetter, this, component);
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Reads the component's name, passes the component to one late-bound method on this instance,
    /// then passes the name, action, detail and that result to a second late-bound method. It reads
    /// the name through the same member-name id used by the name reads in TryReadEntry and
    /// ResolvePath.
    /// </summary>
    private void LogEvent(object component, string action, string detail)
    {
        if (disposed)
            return;

        if (ExportSites.TextExporter == null)
            ExportSites.TextExporter = CreateConvertSite<string>(CSharpBinderFlags.ConvertExplicit);
        if (ExportSites.ObjectExporter == null)
            ExportSites.ObjectExporter = CreateMemberSite(Strings.Get(-281345224));
        string moduleName = ExportSites.TextExporter.Target(ExportSites.TextExporter,
            ExportSites.ObjectExporter.Target(ExportSites.ObjectExporter, component));

        if (ExportSites.BridgeExporter == null)
        {
            ExportSites.BridgeExporter = CallSite<Func<CallSite, ComponentExporter, object, object>>.Create(Binder.InvokeMember(
                CSharpBinderFlags.InvokeSimpleName, Strings.Get(-281384558), null, typeof(ComponentExporter),
                new[] { ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType), ArgInfo(CSharpArgumentInfoFlags.None) }));
        }
        // The result is kept as object, and the next call binds on its runtime type because its
        // argument info is None.
        object exported = ExportSites.BridgeExporter.Target(ExportSites.BridgeExporter, this, component);

        if (ExportSites.ExportWriter == null)
        {
            ExportSites.ExportWriter = CallSite<Action<CallSite, ComponentExporter, string, string, string, object>>.Create(Binder.InvokeMember(
                CSharpBinderFlags.InvokeSimpleName | CSharpBinderFlags.ResultDiscarded, Strings.Get(-281384529), null, typeof(ComponentExporter),
                new[]
                {
                    ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType),
                    ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType),
                    ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType),
                    ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType),
                    ArgInfo(CSharpArgumentInfoFlags.None)
                }));
        }
        ExportSites.ExportWriter.Target(ExportSites.ExportWriter, this, moduleName, action, detail, exported);
    }

    /// <summary>
    /// disposed is checked before the lock so a disposed instance returns without waiting. It is
    /// checked again inside because disposal can happen while the thread waits for globalLock.
    /// </summary>
    private void WriteSynchronized(string moduleKey, string content, string contentHash, string filePath)
    {
        if (disposed)
            return;

        lock (globalLock)
        {
            if (!disposed && !SyncDisabled)
                WriteFile(moduleKey, content, contentHash, filePath);
        }
    }

    private void WriteFile(string moduleKey, string content, string contentHash, string filePath)
    {
        if (disposed)
            return;

        // When the continue callback returns false, the stop callback runs and nothing is written.
        if (GetShouldContinue() != null && !GetShouldContinue().Invoke())
        {
            GetOnStopped()?.Invoke();
            return;
        }

        if (WasRecentlyHandled(moduleKey))
            return;

        if (string.IsNullOrEmpty(filePath))
            return;

        // A bare file name has an empty directory part, so no directory is created for it.
        string directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        GetMessageHandler()?.Invoke(moduleKey, filePath);

        string projectKey = GetProjectKey();
        // isBusy is read once so that the begin/end messages and the FilesChanged notice all
        // follow the same decision.
        bool notify = !isBusy;
        bool holdSent = false;
        try
        {
            // holdSent records whether BeginWrite was sent, so the finally block sends exactly one
            // matching EndWrite even if the write throws.
            if (notify && EvaluateActiveCheck() && !string.IsNullOrEmpty(projectKey))
            {
                GetChangeHandler()?.Invoke(SyncMessage.BeginWrite(projectKey));
                holdSent = true;
            }

            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(filePath, content, new UTF8Encoding(false));
            // The same timestamp is used for the file's modified time and for lastSyncTimes, so
            // both show the same moment.
            DateTime writtenAt = DateTime.Now;
            File.SetLastWriteTime(filePath, writtenAt);

            lock (syncLock)
            {
                contentHashes[moduleKey] = contentHash;
                lastSyncTimes[moduleKey] = writtenAt;
            }

            if (notify)
                NotifySync(new List<string> { ToRelativePath(filePath, null) }, null);
        }
        finally
        {
            if (holdSent)
                GetChangeHandler()?.Invoke(SyncMessage.EndWrite(projectKey));
            // This handler runs on every path that reaches the try block, whether the write
            // succeeded or threw.
            GetErrorHandler()?.Invoke(moduleKey, filePath);
        }
    }

    /// <summary>
    /// Removes the root and one separator character and switches to forward slashes. For example,
    /// root C:\Proj and path C:\Proj\src\A.bas give src/A.bas. A path that does not start with the
    /// root, ignoring case, is returned unchanged.
    /// </summary>
    private string ToRelativePath(string path, string rootOverride = null)
    {
        string root = string.IsNullOrEmpty(rootOverride) ? baseDirectory : rootOverride;
        if (string.IsNullOrEmpty(root) || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return path;

        return path.Substring(root.Length + 1).Replace('\\', '/');
    }

    private void NotifySync(List<string> changedFiles, List<string> deletedFiles)
    {
        // Does nothing when the active check fails or there is no project key, and any exception
        // from the change handler is swallowed.
        if (!EvaluateActiveCheck())
            return;

        string projectKey = GetProjectKey();
        if (string.IsNullOrEmpty(projectKey))
            return;

        try
        {
            GetChangeHandler()?.Invoke(SyncMessage.FilesChanged(projectKey, quarerix.SyncSender.VbeSync, changedFiles, deletedFiles));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Builds root/folder/file from the component's kind and name. Returns null when there is no
    /// root or the kind is not handled.
    /// </summary>
    private string ResolvePath(object component, string rootOverride = null, string moduleNameOverride = null)
    {
        string root = string.IsNullOrEmpty(rootOverride) ? baseDirectory : rootOverride;
        if (string.IsNullOrEmpty(root))
            return null;

        // Only a null override makes the code read the name from the component; an empty string is
        // used as given.
        string moduleName = moduleNameOverride;
        if (moduleNameOverride == null)
        {
            if (PathBinderCache.NameReader == null)
                PathBinderCache.NameReader = CreateConvertSite<string>(CSharpBinderFlags.ConvertExplicit);
            if (PathBinderCache.NameGetter == null)
                PathBinderCache.NameGetter = CreateMemberSite(Strings.Get(-281345224));
            moduleName = PathBinderCache.NameReader.Target(PathBinderCache.NameReader,
                PathBinderCache.NameGetter.Target(PathBinderCache.NameGetter, component));
        }

        if (PathBinderCache.KindReader == null)
            PathBinderCache.KindReader = CreateConvertSite<int>(CSharpBinderFlags.ConvertExplicit);
        if (PathBinderCache.KindGetter == null)
            PathBinderCache.KindGetter = CreateMemberSite(Strings.Get(-281345310));
        int componentKind = PathBinderCache.KindReader.Target(PathBinderCache.KindReader,
            PathBinderCache.KindGetter.Target(PathBinderCache.KindGetter, component));

        string folder;
        string fileName;
        string prefix = null;
        // Kind 3 gets its own subfolder named after the module. Kinds 2 and 100 use the same file
        // suffix id.
        switch (componentKind)
        {
            case 1:
                folder = Strings.Get(-281343431);
                fileName = moduleName + Strings.Get(-281343423);
                break;
            case 2:
                folder = Strings.Get(-281343436);
                fileName = moduleName + Strings.Get(-281343398);
                break;
            case 3:
                folder = Path.Combine(Strings.Get(-281343339), moduleName);
                fileName = moduleName + Strings.Get(-281342993);
                break;
            case 100:
                folder = Strings.Get(-281294996);
                if (PathBinderCache.DesignerLookup == null)
                {
                    PathBinderCache.DesignerLookup = CallSite<Func<CallSite, ComponentExporter, object, object>>.Create(Binder.InvokeMember(
                        CSharpBinderFlags.InvokeSimpleName, Strings.Get(-281384551), null, typeof(ComponentExporter),
                        new[] { ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType), ArgInfo(CSharpArgumentInfoFlags.None) }));
                }
                object designer = PathBinderCache.DesignerLookup.Target(PathBinderCache.DesignerLookup, this, component);

                // prefix is passed by ref to a late-bound method on the designer object and stays
                // null unless that call sets it; the value is then passed to WrapWithPrefix.
                if (PathBinderCache.PrefixResolver == null)
                {
                    PathBinderCache.PrefixResolver = CallSite<WriteHandler<CallSite, object, string, string>>.Create(Binder.InvokeMember(
                        CSharpBinderFlags.ResultDiscarded, Strings.Get(-281384564), null, typeof(ComponentExporter),
                        new[]
                        {
                            ArgInfo(CSharpArgumentInfoFlags.None),
                            ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType),
                            ArgInfo(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsOut)
                        }));
                }
                PathBinderCache.PrefixResolver.Target(PathBinderCache.PrefixResolver, designer, moduleName, ref prefix);
                fileName = WrapWithPrefix(moduleName, prefix) + Strings.Get(-281343398);
                break;
            default:
                return null;
        }

        return Path.Combine(root, folder, fileName);
    }
}
