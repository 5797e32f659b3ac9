using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using Microsoft.Vbe.Interop;

internal sealed partial class DynamicCallSites5
{
    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// A live application: its main window handle can be read and is not zero.
    /// </summary>
    private static bool IsSupportedApplication(dynamic application)
    {
        if (application == null)
        {
            return false;
        }
        try
        {
            return (int)application.Hwnd != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A live application that also lets the add-in reach its VBA editor (project access trusted).
    /// </summary>
    private static bool IsSupportedHost(dynamic application)
    {
        if (!IsSupportedApplication(application))
        {
            return false;
        }
        try
        {
            return application.VBE != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Context for one application instance: PrimaryValue the application, SecondaryValue the
    /// window, description the window caption, label where it was found; the handle and count are
    /// the application's main window and its process id (0 when unreadable).
    /// </summary>
    private static ContextState CreateContext(dynamic application, object window, string caption, string label)
    {
        if (application == null)
        {
            return null;
        }
        ContextState state = new ContextState();
        state.PrimaryValue = application;
        state.SecondaryValue = window;
        state.SetDescription(caption);
        state.SetLabel(label);
        IntPtr handle = IntPtr.Zero;
        try
        {
            handle = new IntPtr((int)application.Hwnd);
        }
        catch
        {
        }
        state.SetHandle(handle);
        if (handle != IntPtr.Zero)
        {
            try
            {
                uint processId;
                GetWindowThreadProcessId(handle, out processId);
                state.SetProcessId((int)processId);
            }
            catch
            {
            }
        }
        return state;
    }

    /// <summary>
    /// Context for the instance registered as the active object (GetActiveComObject's first path).
    /// </summary>
    private static ContextState CreateContextFromActiveObject(dynamic application, object window, string caption, string label)
    {
        return CreateContext(application, window, caption, label);
    }

    /// <summary>
    /// Context for a project found in an instance: SecondaryValue the project, description its
    /// name.
    /// </summary>
    private static ContextState CreateContextState(dynamic application, object project, string projectName, string label)
    {
        ContextState state = CreateContext(application, project, projectName, label);
        return state;
    }

    /// <summary>
    /// The application of this process (the one whose main window this process owns), or null.
    /// </summary>
    private static object FindOwnApplication()
    {
        IntPtr window;
        using (Process current = Process.GetCurrentProcess())
        {
            window = current.MainWindowHandle;
        }
        ContextState state = FindRunningObjectByWindow(window);
        return state == null ? null : (object)state.PrimaryValue;
    }

    /// <summary>
    /// The instance whose main window is the handle, or which runs in the window's process: the
    /// running object table first, then the active objects. Null when none or on any failure.
    /// </summary>
    internal static ContextState FindRunningObjectByWindow(IntPtr window)
    {
        if (window == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            uint processId;
            GetWindowThreadProcessId(window, out processId);
            foreach (var entry in EnumerateRunningObjects())
            {
                ContextState state = CreateContext(entry.Item1, null, null, entry.Item2);
                if (state != null && (state.GetHandle() == window || (processId != 0 && state.GetProcessId() == (int)processId)))
                {
                    return state;
                }
            }
            object active = GetActiveObjectFromProgIds();
            if (active != null)
            {
                ContextState state = CreateContextFromActiveObject(active, null, null, "ActiveObject");
                if (state != null && (state.GetHandle() == window || (processId != 0 && state.GetProcessId() == (int)processId)))
                {
                    return state;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The context of the instance behind an editor object (its main window).
    /// </summary>
    internal static ContextState Resolve(object vbe)
    {
        if (vbe == null)
        {
            return null;
        }
        return FindRunningObjectByWindow(new IntPtr((int)((dynamic)vbe).MainWindow.HWnd));
    }

    /// <summary>
    /// Runs a macro of the instance (Application.Run) while a DialogMonitor answers and collects
    /// the prompts it raises (message boxes, error dialogs, InputBoxes). An unqualified name is
    /// qualified with the context's project name. The result holds success, a message and the
    /// prompts (key "dialogs").
    /// </summary>
    internal static Dictionary<string, object> ExecuteMacroAndCollectDialogs(ContextState context, string projectPath, string macroName, List<object> arguments)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        object application = context != null ? (object)context.PrimaryValue : null;
        if (application == null || string.IsNullOrWhiteSpace(macroName))
        {
            result[Strings.dkd(-281345495)] = false;
            result[Strings.dkd(-281342616)] = application == null ? "application not found" : "no macro name";
            return result;
        }
        string call = QualifyName(context.GetDescription(), macroName);
        DialogMonitor monitor = new DialogMonitor();
        monitor.Target = context.SecondaryValue;
        try
        {
            monitor.Vbe = (VBE)((dynamic)application).VBE;
        }
        catch
        {
        }
        monitor.SourceId = context.GetProcessId() > 0 ? (uint)context.GetProcessId() : (uint)Process.GetCurrentProcess().Id;
        monitor.PendingItems = new ConcurrentQueue<ErrorPromptModel>();
        monitor.IsRunning = true;
        Thread thread = new Thread(monitor.Run) { IsBackground = true };
        thread.Start();
        bool succeeded;
        string message;
        try
        {
            List<object> runArguments = new List<object> { call };
            if (arguments != null)
            {
                runArguments.AddRange(arguments);
            }
            application.GetType().InvokeMember("Run", BindingFlags.InvokeMethod, null, application, runArguments.ToArray());
            succeeded = true;
            message = "macro " + call + " ran";
        }
        catch (Exception ex)
        {
            Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            succeeded = false;
            message = "macro " + call + " failed: " + cause.Message;
        }
        finally
        {
            // A prompt raised at the very end is still caught: the monitor runs one more second.
            Thread.Sleep(1000);
            monitor.IsRunning = false;
            thread.Join(500);
        }
        List<ErrorPromptModel> dialogs = new List<ErrorPromptModel>();
        ErrorPromptModel prompt;
        while (monitor.PendingItems.TryDequeue(out prompt))
        {
            dialogs.Add(prompt);
        }
        if (dialogs.Count > 0)
        {
            message += ", " + dialogs.Count + " prompt(s)";
        }
        result[Strings.dkd(-281345495)] = succeeded;
        result[Strings.dkd(-281342616)] = message;
        result["dialogs"] = dialogs;
        return result;
    }
}
