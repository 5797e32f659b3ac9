using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Keeps the COM references read while walking the editor's object model and releases them when
/// disposed. A reference handed back to the caller is detached first, so disposing leaves it alive.
/// Objects that are not COM objects are kept in the list too but need no release.
/// </summary>
internal class DynamicSource : IDisposable
{
    private readonly List<object> tracked = new List<object>();

    private bool disposed;

    /// <summary>Tracks one reference and returns it; null passes through untracked.</summary>
    public object Track(object value)
    {
        if (value != null)
        {
            lock (tracked)
            {
                tracked.Add(value);
            }
        }
        return value;
    }

    /// <summary>Stops tracking a reference so that disposing does not release it; returns it.</summary>
    public object Detach(object value)
    {
        if (value != null)
        {
            lock (tracked)
            {
                tracked.RemoveAll(item => ReferenceEquals(item, value));
            }
        }
        return value;
    }

    /// <summary>Enumerates a collection, tracking each item as it is handed out.</summary>
    public IEnumerable<object> Enumerate(object collection)
    {
        if (collection == null)
        {
            yield break;
        }
        Track(collection);
        foreach (object item in (IEnumerable)collection)
        {
            yield return Track(item);
        }
    }

    public IEnumerable<object> TrackEach(object collection) => Enumerate(collection);

    /// <summary>A reference as a late-bound object is handed to a lookup; the caller keeps ownership.</summary>
    public static object Wrap(object value) => value;

    /// <summary>The editor's main window handle, or zero when it cannot be read.</summary>
    public static IntPtr GetHandle(object editor)
    {
        try
        {
            return new IntPtr(Convert.ToInt64(((dynamic)editor).MainWindow.HWnd));
        }
        catch (Exception)
        {
            return IntPtr.Zero;
        }
    }

    public void Dispose()
    {
        List<object> items;
        lock (tracked)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            items = new List<object>(tracked);
            tracked.Clear();
        }
        // Released newest first, so an item goes before the collection it came from.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            try
            {
                if (Marshal.IsComObject(items[i]))
                {
                    Marshal.ReleaseComObject(items[i]);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
