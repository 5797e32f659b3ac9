/*
 * Finds a running application object and wraps it in a ContextState. GetActiveComObject first asks
 * Marshal.GetActiveObject for each listed ProgId. If that builds no context, it walks the running
 * object table through EnumerateRunningObjects, which keeps entries whose display names pass
 * MatchesTargetName and whose objects pass IsSupportedHost. Each entry's window handle, active
 * window and caption go to CreateContext, and the first context built, or the one on the
 * foreground window, is returned. Failures along the way are caught, so callers get null rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

internal sealed partial class DynamicCallSites5 {
    internal static ContextState GetActiveComObject(bool preferForeground) {
        try {
            try {
                dynamic application = GetActiveObjectFromProgIds();

                // If the ProgId lookup throws or yields no context, control falls through to the
                // table scan below.
                if (application != null) {
                    dynamic context = CreateContextFromActiveObject(application, null, null, "ActiveObject");
                    if (context != null) {
                        return context;
                    }
                }
            } catch {
            }

            // This stays zero when preferForeground is false or the call fails, so no entry can
            // match as foreground then.
            IntPtr foregroundWindow = IntPtr.Zero;
            if (preferForeground) {
                try {
                    foregroundWindow = GetForegroundWindow();
                } catch {
                }
            }

            ContextState firstContext = null;
            ContextState foregroundContext = null;

            foreach (var entry in EnumerateRunningObjects()) {
                try {
                    dynamic application = entry.Item1;
                    var displayName = entry.Item2;

                    int hwnd = 0;
                    try {
                        // The handle is read late-bound, so an object without Hwnd keeps zero and
                        // can only serve as the first-context fallback.
                        hwnd = (int)application.Hwnd;
                    } catch {
                    }

                    var windowHandle = hwnd != 0 ? new IntPtr(hwnd) : IntPtr.Zero;

                    uint processId = 0;
                    try {
                        if (windowHandle != IntPtr.Zero) {
                            GetWindowThreadProcessId(windowHandle, out processId);
                        }
                    } catch {
                    }

                    dynamic window = null;
                    string caption = null;
                    try {
                        window = application.ActiveWindow;
                        object current = window;
                        // The caption stays null when there is no active window or Caption is not
                        // a string.
                        caption = (current == null ? null : ((dynamic)current).Caption) as string;
                    } catch {
                    }

                    dynamic candidate = CreateContext(application, window, caption, displayName);

                    if (candidate == null) {
                        continue;
                    }

                    // The earliest usable entry in table order is kept as the fallback.
                    if (firstContext == null) {
                        firstContext = candidate;
                    }

                    // The nonzero check stops an entry with no window from matching a zero
                    // foreground handle.
                    if (preferForeground && windowHandle != IntPtr.Zero && foregroundWindow == windowHandle) {
                        foregroundContext = candidate;

                        // The scan stops at the first foreground match, so later entries are never
                        // inspected.
                        break;
                    }
                } catch {
                }
            }

            // With entries A and B where only B owns the foreground window, B is returned; with no
            // match, A is returned.
            return foregroundContext ?? firstContext;
        } catch (Exception) {
            return null;
        }
    }

    private static List<Tuple<object, string>> EnumerateRunningObjects() {
        var result = new List<Tuple<object, string>>();

        try {
            IRunningObjectTable table;
            if (GetRunningObjectTable(0, out table) != 0 || table == null) {
                return result;
            }

            IEnumMoniker enumerator;
            table.EnumRunning(out enumerator);
            if (enumerator == null) {
                return result;
            }

            var monikers = new IMoniker[1];
            var fetched = IntPtr.Zero;

            // Fetches one moniker per call and passes a null count pointer; the loop ends once
            // Next returns anything other than zero.
            while (enumerator.Next(1, monikers, fetched) == 0) {
                try {
                    IBindCtx bindContext;
                    // Each moniker gets a new bind context for its display name lookup.
                    CreateBindCtx(0, out bindContext);

                    string displayName;
                    monikers[0].GetDisplayName(bindContext, (IMoniker)null, out displayName);

                    if (string.IsNullOrEmpty(displayName)) {
                        continue;
                    }

                    // The name filter runs before GetObject, so unrelated entries are never bound.
                    if (!MatchesTargetName(displayName)) {
                        continue;
                    }

                    object runningObject;
                    table.GetObject(monikers[0], out runningObject);

                    if (runningObject == null) {
                        continue;
                    }

                    dynamic application = runningObject;
                    if (!IsSupportedHost(application)) {
                        continue;
                    }

                    // The display name is kept with the object because it is passed to
                    // CreateContext as the last argument.
                    result.Add(Tuple.Create(runningObject, displayName));
                } catch {
                }
            }

            return result;
        } catch (Exception) {
            return result;
        }
    }

    private static object GetActiveObjectFromProgIds() {
        // ProgIds are tried in this order, and the first supported application found wins.
        foreach (var progId in new[] { "Excel.Application", "Word.Application", "PowerPoint.Application" }) {
            try {
                dynamic application = Marshal.GetActiveObject(progId);

                if (IsSupportedApplication(application)) {
                    return application;
                }
            } catch {
            }
        }

        return null;
    }

    private static bool MatchesTargetName(string name) {
        if (string.IsNullOrEmpty(name)) {
            return false;
        }

        var text = name;

        // Matching is a case-insensitive substring test, so any display name containing
        // "excel.application" passes.
        if (text.IndexOf("Excel.Application", StringComparison.OrdinalIgnoreCase) >= 0) {
            return true;
        }

        if (text.IndexOf("Word.Application", StringComparison.OrdinalIgnoreCase) >= 0) {
            return true;
        }

        if (text.IndexOf("PowerPoint.Application", StringComparison.OrdinalIgnoreCase) >= 0) {
            return true;
        }

        // Only the table path accepts this substring, because the ProgId lookup does not include
        // it.
        if (text.IndexOf("KWPS", StringComparison.OrdinalIgnoreCase) >= 0) {
            return true;
        }

        return false;
    }
}
