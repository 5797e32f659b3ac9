using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal sealed partial class DynamicCallSiteCache
{
    /// <summary>
    /// Application entries by the editor's main window handle.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, CacheEntry> EntriesByHandle = new ConcurrentDictionary<nint, CacheEntry>();

    /// <summary>
    /// Document entries by normalized full path (PathResolver.NormalizePath), as RemoveEntry looks
    /// them up.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> EntriesByKey = new ConcurrentDictionary<string, CacheEntry>();

    private static volatile bool cacheEnabled;

    /// <summary>
    /// One cached host object: an application instance (found by window), or one of its open
    /// documents (Source, with its name, active sheet and selection address).
    /// </summary>
    internal sealed class CacheEntry
    {
        public dynamic Application { get; set; }

        public DynamicCallSites5.ContextState Context { get; set; }

        public dynamic Source { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public string SheetName { get; set; }

        public string Address { get; set; }

        public bool HasApplication()
        {
            return (object)Application != null;
        }
    }

    /// <summary>
    /// Entries found from now on are kept (add-in start-up).
    /// </summary>
    internal static void EnableCache()
    {
        cacheEnabled = true;
    }

    /// <summary>
    /// Stops keeping entries and releases every kept one (add-in unload).
    /// </summary>
    internal static void DisableCache()
    {
        cacheEnabled = false;
        FlushAll();
    }

    /// <summary>
    /// The application entry for the editor's main window handle: the kept one while its
    /// application is still set, else found anew (DynamicCallSites5.FindRunningObjectByWindow) and
    /// kept when the cache is on. Null when no instance owns the window.
    /// </summary>
    internal static CacheEntry FromHandle(IntPtr handle)
    {
        CacheEntry entry;
        if (cacheEnabled && EntriesByHandle.TryGetValue(handle, out entry) && entry.HasApplication())
        {
            return entry;
        }
        DynamicCallSites5.ContextState context = DynamicCallSites5.FindRunningObjectByWindow(handle);
        if (context == null || !context.HasPrimaryValue())
        {
            return null;
        }
        entry = new CacheEntry { Application = context.PrimaryValue, Context = context };
        if (cacheEnabled)
        {
            EntriesByHandle[handle] = entry;
        }
        return entry;
    }

    /// <summary>
    /// The open documents of the entry's application, each with its name, active sheet and that
    /// sheet's selection; kept by normalized path when the cache is on. A document whose sheet or
    /// selection can't be read keeps those fields null.
    /// </summary>
    internal static List<CacheEntry> GetEntries(CacheEntry application)
    {
        List<CacheEntry> entries = new List<CacheEntry>();
        if (application == null || !application.HasApplication())
        {
            return entries;
        }
        foreach (dynamic document in application.Application.Workbooks)
        {
            CacheEntry entry = new CacheEntry { Application = application.Application, Source = document };
            entry.Name = document.Name as string;
            entry.Key = PathResolver.NormalizePath(document.FullName as string);
            try
            {
                entry.SheetName = document.ActiveSheet.Name as string;
                entry.Address = document.Windows[1].Selection.Address as string;
            }
            catch
            {
            }
            if (cacheEnabled && !string.IsNullOrEmpty(entry.Key))
            {
                CacheEntry replaced;
                if (EntriesByKey.TryGetValue(entry.Key, out replaced) && replaced != null && !ReferenceEquals(replaced.Source, document))
                {
                    ReleaseEntry(replaced);
                }
                EntriesByKey[entry.Key] = entry;
            }
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>
    /// The project of this process's host application whose file is projectId (compared after
    /// PathResolver.NormalizePath), as an entry with the project in Source; null when none.
    /// </summary>
    internal static CacheEntry FindInCurrentProcess(string projectId)
    {
        IntPtr window;
        using (Process current = Process.GetCurrentProcess())
        {
            window = current.MainWindowHandle;
        }
        CacheEntry host = FromHandle(window);
        if (host == null || string.IsNullOrWhiteSpace(projectId))
        {
            return null;
        }
        string key = PathResolver.NormalizePath(projectId);
        foreach (dynamic project in host.Application.VBE.VBProjects)
        {
            string fileName = null;
            try
            {
                fileName = project.FileName as string;
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(fileName) && PathResolver.NormalizePath(fileName) == key)
            {
                return new CacheEntry { Application = host.Application, Context = host.Context, Source = project, Key = key };
            }
        }
        return null;
    }

    /// <summary>
    /// The column letters of a 1-based column number: 1 → A, 26 → Z, 27 → AA, 703 → AAA.
    /// </summary>
    private static string ColumnLabel(int column)
    {
        string label = string.Empty;
        while (column > 0)
        {
            int remainder = (column - 1) % 26;
            label = (char)('A' + remainder) + label;
            column = (column - 1) / 26;
        }
        return label;
    }

    /// <summary>
    /// Releases the COM objects an entry holds (its document, then its application); plain .NET
    /// objects are left to the garbage collector.
    /// </summary>
    private static void ReleaseEntry(CacheEntry entry)
    {
        if (entry == null)
        {
            return;
        }
        object source = entry.Source;
        object application = entry.Application;
        entry.Source = null;
        entry.Application = null;
        try
        {
            if (source != null && Marshal.IsComObject(source))
            {
                Marshal.ReleaseComObject(source);
            }
            if (application != null && Marshal.IsComObject(application))
            {
                Marshal.ReleaseComObject(application);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Call sites of BuildDescriptor, created on first use.
    /// </summary>
    private static class DynamicSites
    {
        public static CallSite<Func<CallSite, object, bool>> ent;
        public static CallSite<Func<CallSite, object, object, object>> ens;
        public static CallSite<Func<CallSite, object, string, object>> env;
        public static CallSite<Func<CallSite, object, object>> enu;
        public static CallSite<Func<CallSite, object, bool>> enx;
        public static CallSite<Func<CallSite, object, object, object>> enw;
        public static CallSite<Func<CallSite, object, object>> eny;
        public static CallSite<Func<CallSite, object, string, object>> eoa;
        public static CallSite<Func<CallSite, object, object>> enz;
        public static CallSite<Func<CallSite, object, object>> eob;
        public static CallSite<Func<CallSite, object, string, object>> eod;
        public static CallSite<Func<CallSite, object, object>> eoc;
        public static CallSite<Func<CallSite, object, int>> eog;
        public static CallSite<Func<CallSite, object, object>> eof;
        public static CallSite<Func<CallSite, object, object>> eoe;
        public static CallSite<Func<CallSite, object, int>> eoj;
        public static CallSite<Func<CallSite, object, object>> eoi;
        public static CallSite<Func<CallSite, object, object>> eoh;
        public static CallSite<Func<CallSite, object, object>> eok;
        public static CallSite<Func<CallSite, object, object>> eol;
        public static CallSite<Func<CallSite, object, int, int, object>> eon;
        public static CallSite<Func<CallSite, object, object>> eom;
        public static CallSite<Action<CallSite, List<object>, object>> eop;
        public static CallSite<Func<CallSite, object, object>> eoo;
    }

    /// <summary>
    /// Call site of AssignMember.
    /// </summary>
    private static class SetMemberSites
    {
        public static CallSite<Func<CallSite, object, bool, object>> fop;
    }
}
