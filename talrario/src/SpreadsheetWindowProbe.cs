/*
 * Decides whether a process owns any window reachable from the visible top-level windows. It
 * enumerates the top-level windows through Win32, then checks each visible one and its children
 * against the process id. Exceptions raised inside the callbacks are stored and rethrown after
 * enumeration, so an uncertain answer surfaces as an exception instead of false.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace talrario {
    internal static class SpreadsheetWindowProbe {
        delegate bool EnumProc(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll", SetLastError=true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool EnumWindows(EnumProc callback, IntPtr parameter);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr parameter);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll", SetLastError=true)] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        internal static bool HasVisibleHostWindow(int pid) {
            bool found = false; Exception error = null;
            bool enumerated = EnumWindows((candidate, _) => {
                try {
                    if (!IsWindowVisible(candidate)) return true;
                    // Returning false from the callback stops the enumeration early.
                    if (OwnedBy(candidate,pid)) { found=true; return false; }
                    // Checks child windows without testing their own visibility. An error in the
                    // child callback stops both loops.
                    EnumChildWindows(candidate,(child,unused)=>{try{ if(OwnedBy(child,pid)){found=true;return false;} return true;}catch(Exception ex){error=ex;return false;}},IntPtr.Zero);
                    return !found && error==null;
                } catch(Exception ex){ error=ex; return false; }
            },IntPtr.Zero);
            if(error!=null) throw error;
            // EnumWindows also returns false when a callback stopped it, so only a false result
            // with no match is treated as a real enumeration failure.
            if(!enumerated && !found) throw new Win32Exception(Marshal.GetLastWin32Error(),"无法枚举窗口，不能认定宿主不可见。");
            return found;
        }
        /// <summary>
        /// A thread id of 0 for a window that still exists means the lookup failed, which throws. A
        /// window that has already been destroyed simply counts as not owned.
        /// </summary>
        static bool OwnedBy(IntPtr window,int pid){uint owner;uint thread=GetWindowThreadProcessId(window,out owner);if(thread==0 && IsWindow(window))throw new Win32Exception(Marshal.GetLastWin32Error(),"无法确认窗口归属。");return thread != 0 && (int)owner==pid;}
    }
}
