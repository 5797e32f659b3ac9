using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Extensibility;
using Microsoft.Vbe.Interop;

namespace quarerix
{
    // Host application and window side of Connect: the user32 calls its pieces make, finding the
    // host instance and its documents, and the prompt watcher of RUN_MACRO.
    public partial class Connect : IDTExtensibility2
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        /// <summary>
        /// Both windows belong to one top-level window (GA_ROOTOWNER), so a dialog or child of the
        /// editor counts as the editor.
        /// </summary>
        private static bool IsSameOwnerWindow(IntPtr window, IntPtr other)
        {
            if (window == IntPtr.Zero || other == IntPtr.Zero)
            {
                return false;
            }
            return window == other || GetAncestor(window, 3u) == GetAncestor(other, 3u);
        }

        /// <summary>
        /// The code pane column of a 1-based character column: the editor counts a wide (East
        /// Asian) character as two columns. A column past the end of the line stays past it by
        /// the same amount.
        /// </summary>
        private static int MeasureDisplayWidth(string line, int column)
        {
            if (string.IsNullOrEmpty(line) || column <= 1)
            {
                return Math.Max(1, column);
            }
            int width = 1;
            int characters = Math.Min(column - 1, line.Length);
            for (int i = 0; i < characters; i++)
            {
                char c = line[i];
                width += c >= 0x1100 && !(c >= 0xFF61 && c <= 0xFFDC) && !char.IsSurrogate(c) ? 2 : 1;
            }
            return width + (column - 1 - characters);
        }

        /// <summary>
        /// Gives the window the focus back shortly after the caller returns (not awaited by the
        /// callers).
        /// </summary>
        private Task ActivateWindowAsync(IntPtr window)
        {
            return Task.Run(() =>
            {
                try
                {
                    Thread.Sleep(100);
                    if (window != IntPtr.Zero && IsWindow(window))
                    {
                        SetForegroundWindow(window);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Reads the editor's main window handle from the host (a call that hangs with the host)
        /// and keeps it; false when the host gives none.
        /// </summary>
        private bool TryCaptureHostHandle()
        {
            VBE editor = vbe;
            if (editor == null)
            {
                return false;
            }
            IntPtr handle = new IntPtr(editor.MainWindow.HWnd);
            if (handle == IntPtr.Zero)
            {
                return false;
            }
            hostWindowHandle = handle;
            return true;
        }

        /// <summary>
        /// The application instance that has the project open (by its file path), or null.
        /// </summary>
        private dynamic FindRunningObject(string path)
        {
            DynamicCallSites5.ContextState state = DynamicCallSites5.FindWindow(path);
            return state == null ? null : state.PrimaryValue;
        }

        /// <summary>
        /// The application registered as active (the one in front first), or null.
        /// </summary>
        private object GetActiveApplication()
        {
            DynamicCallSites5.ContextState state = DynamicCallSites5.GetActiveComObject(true);
            return state == null ? null : (object)state.PrimaryValue;
        }

        /// <summary>
        /// The project of the application's editor whose file is the path, or null.
        /// </summary>
        private static dynamic FindVbProject(dynamic application, string path)
        {
            foreach (dynamic project in application.VBE.VBProjects)
            {
                try
                {
                    string fileName = project.FileName as string;
                    if (!string.IsNullOrEmpty(fileName) && PathResolver.ArePathsEquivalent(fileName, path))
                    {
                        return project;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The open workbook of the application whose full name is the path, or null.
        /// </summary>
        private static dynamic FindWorkbook(dynamic application, string path)
        {
            foreach (dynamic workbook in application.Workbooks)
            {
                try
                {
                    string fullName = workbook.FullName as string;
                    if (!string.IsNullOrEmpty(fullName) && PathResolver.ArePathsEquivalent(fullName, path))
                    {
                        return workbook;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The host has been busy on a prompt for two seconds while a macro runs: its window is
        /// brought to the front, so the prompt is the top window the watcher reads and answers.
        /// </summary>
        private void DispatchPrompts(object state)
        {
            try
            {
                IntPtr window;
                using (Process current = Process.GetCurrentProcess())
                {
                    window = current.MainWindowHandle;
                }
                if (window != IntPtr.Zero && GetForegroundWindow() != window)
                {
                    SetForegroundWindow(window);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A prompt was answered and the host is still busy: the macro stopped in break mode after
        /// an error, so its run is ended with the editor's Reset command (control 228).
        /// </summary>
        private void UnregisterPrompts(object state)
        {
            try
            {
                dynamic reset = ((dynamic)vbe).CommandBars.FindControl(Id: 228);
                if (reset != null)
                {
                    reset.Execute();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// RUN_MACRO's prompt watcher: every 200 ms reads and answers a prompt of the host process
        /// (ReportContext.Generation) into the context's queue. While the host is busy it queues
        /// ReportContext.Dispatch at most every two seconds, and after a caught prompt that leaves
        /// the host busy, ReportContext.Unregister.
        /// </summary>
        private sealed class ScanWorker
        {
            public ReportContext owner;
            public volatile bool isRunning;
            public long LastTicks;

            internal void PollLoop()
            {
                while (isRunning)
                {
                    try
                    {
                        try
                        {
                            if (BusyFlags.IsPromptOpen())
                            {
                                long now = DateTime.Now.Ticks;
                                if (now - Interlocked.Read(ref LastTicks) > TimeSpan.FromSeconds(2.0).Ticks)
                                {
                                    Interlocked.Exchange(ref LastTicks, now);
                                    ThreadPool.QueueUserWorkItem(owner.ProcessItemCallback ?? (owner.ProcessItemCallback = new WaitCallback(owner.Dispatch)));
                                }
                            }
                        }
                        catch
                        {
                        }
                        ErrorPromptModel prompt = BusyFlags.ReadAndAnswerPrompt(owner.Generation, false);
                        if (prompt != null)
                        {
                            owner.WorkItems.Enqueue(prompt);
                            Thread.Sleep(300);
                            try
                            {
                                if (BusyFlags.IsPromptOpen())
                                {
                                    Interlocked.Exchange(ref LastTicks, DateTime.Now.Ticks);
                                    ThreadPool.QueueUserWorkItem(owner.DrainCallback ?? (owner.DrainCallback = new WaitCallback(owner.Unregister)));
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
                    Thread.Sleep(200);
                }
            }
        }
    }
}
