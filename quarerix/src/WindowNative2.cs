internal static partial class WindowNative2
{
	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
	private static extern global::System.IntPtr GetForegroundWindow();

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
	private static extern uint GetWindowThreadProcessId(global::System.IntPtr hWnd, out uint processId);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumWindows", SetLastError = true)]
	private static extern bool EnumWindows(global::WindowNative2.EnumWindowsProc callback, global::System.IntPtr lParam);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsWindowVisible", SetLastError = true)]
	private static extern bool IsWindowVisible(global::System.IntPtr hWnd);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetAncestor", SetLastError = true)]
	private static extern global::System.IntPtr GetAncestor(global::System.IntPtr hWnd, uint flags);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassName", SetLastError = true)]
	private static extern int GetClassName(global::System.IntPtr hWnd, global::System.Text.StringBuilder className, int maxCount);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
	private static extern bool GetWindowRect(global::System.IntPtr hWnd, out global::WindowNative2.NativeRect rect);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow", SetLastError = true)]
	private static extern bool SetForegroundWindow(global::System.IntPtr hWnd);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindow", SetLastError = true)]
	private static extern bool ShowWindow(global::System.IntPtr hWnd, int command);

	[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
	private static extern bool SetWindowPos(global::System.IntPtr hWnd, global::System.IntPtr insertAfter, int x, int y, int width, int height, uint flags);

	/// <summary>
	/// These are HWND_TOPMOST (-1) and HWND_NOTOPMOST (-2), the special insert-after values
	/// SetWindowPos uses to change topmost state.
	/// </summary>
	private static readonly global::System.IntPtr TopmostHandle = new global::System.IntPtr(-1);

	private static readonly global::System.IntPtr NotTopmostHandle = new global::System.IntPtr(-2);

	/// <summary>
	/// Resolves the window to act on from the context's handle and returns zero when there is no
	/// handle. With no known process id, it falls back to the root owner, or to the root window
	/// when there is no root owner. Otherwise EnumWindows hands every top-level window to the
	/// probe, and whatever window the probe recorded is preferred, with the same fallback when it
	/// recorded none.
	/// </summary>
	private static global::System.IntPtr FindTargetWindow(global::DynamicCallSites5.ContextState context)
	{
		global::WindowNative2.WindowProbe probe = new global::WindowNative2.WindowProbe();
		global::System.IntPtr handle = ((context != null) ? context.GetHandle() : global::System.IntPtr.Zero);
		if (handle == global::System.IntPtr.Zero)
		{
			return global::System.IntPtr.Zero;
		}
		probe.ProcessId = 0u;
		// The out parameter writes straight into the probe field, so the probe already holds the
		// id when enumeration starts. The returned thread id is not used.
		GetWindowThreadProcessId(handle, out probe.ProcessId);
		// When the window's process id cannot be read, the context's process id is used instead
		// when it is positive; otherwise it stays 0.
		if (probe.ProcessId == 0 && context != null && context.GetProcessId() > 0)
		{
			probe.ProcessId = (uint)context.GetProcessId();
		}
		// Flag 3 is GA_ROOTOWNER, the root window followed up through its owner chain. The flag 2
		// used below is GA_ROOT, the root without following owners.
		global::System.IntPtr rootOwner = GetAncestor(handle, 3u);
		if (probe.ProcessId == 0)
		{
			if (!(rootOwner != global::System.IntPtr.Zero))
			{
				return GetAncestor(handle, 2u);
			}
			return rootOwner;
		}
		// Resets the result fields before enumeration. The callback reaches the probe through its
		// bound delegate, so lParam is passed as zero.
		probe.FoundWindow = global::System.IntPtr.Zero;
		probe.Marker = -1L;
		EnumWindows(new global::WindowNative2.EnumWindowsProc(probe.KeepLargestWindow), global::System.IntPtr.Zero);
		if (probe.FoundWindow != global::System.IntPtr.Zero)
		{
			return probe.FoundWindow;
		}
		if (!(rootOwner != global::System.IntPtr.Zero))
		{
			return GetAncestor(handle, 2u);
		}
		return rootOwner;
	}

	/// <summary>
	/// Tries to bring the resolved window to the front and reports the outcome in a string-keyed
	/// dictionary. When no window resolves, it returns only a false status entry and an error text
	/// entry.
	/// </summary>
	internal static global::System.Collections.Generic.Dictionary<string, object> GetForegroundInfo(global::DynamicCallSites5.ContextState context)
	{
		global::System.IntPtr intPtr = FindTargetWindow(context);
		if (intPtr == global::System.IntPtr.Zero)
		{
			global::System.Collections.Generic.Dictionary<string, object> dictionary = new global::System.Collections.Generic.Dictionary<string, object>();
			dictionary.Add(Strings.dkd(-281345495), false);
			dictionary.Add(Strings.dkd(-281342616), Strings.dkd(-281460731));
			return dictionary;
		}
		bool wasForeground = GetForegroundWindow() == intPtr;
		bool activated = false;
		if (!wasForeground)
		{
			// 9 is SW_RESTORE, which un-minimizes the window before SetForegroundWindow. This step
			// is skipped when the window already has the foreground.
			ShowWindow(intPtr, 9);
			activated = SetForegroundWindow(intPtr);
		}
		// Reads the foreground again after the attempt, so the result reports the starting state,
		// the call result and the final state separately. For example, a window already in front
		// reports true, false, true.
		bool isForeground = GetForegroundWindow() == intPtr;
		global::System.Collections.Generic.Dictionary<string, object> dictionary2 = new global::System.Collections.Generic.Dictionary<string, object>();
		dictionary2.Add(Strings.dkd(-281345495), true);
		dictionary2.Add(Strings.dkd(-281459736), intPtr.ToInt64());
		dictionary2.Add(Strings.dkd(-281377917), wasForeground);
		dictionary2.Add(Strings.dkd(-281377955), activated);
		dictionary2.Add(Strings.dkd(-281377971), isForeground);
		return dictionary2;
	}

	/// <summary>
	/// Moves the resolved window into or out of the topmost band and reports the result. A window
	/// that cannot be resolved gets the same failure dictionary as GetForegroundInfo.
	/// </summary>
	internal static global::System.Collections.Generic.Dictionary<string, object> SetWindowTopmost(global::DynamicCallSites5.ContextState context, bool topmost)
	{
		global::System.IntPtr intPtr = FindTargetWindow(context);
		if (intPtr == global::System.IntPtr.Zero)
		{
			global::System.Collections.Generic.Dictionary<string, object> dictionary = new global::System.Collections.Generic.Dictionary<string, object>();
			dictionary.Add(Strings.dkd(-281345495), false);
			dictionary.Add(Strings.dkd(-281342616), Strings.dkd(-281460731));
			return dictionary;
		}
		// 19 is SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE (1 + 2 + 16), so only the Z-order changes
		// and the zero position and size arguments are ignored.
		uint flags = 19u;
		bool flag = SetWindowPos(intPtr, topmost ? TopmostHandle : NotTopmostHandle, 0, 0, 0, 0, flags);
		// The Win32 error is read immediately after the failing call, which works because the
		// import sets SetLastError = true. On success, 0 is reported.
		int value = (flag ? 0 : global::System.Runtime.InteropServices.Marshal.GetLastWin32Error());
		global::System.Collections.Generic.Dictionary<string, object> dictionary2 = new global::System.Collections.Generic.Dictionary<string, object>();
		dictionary2.Add(Strings.dkd(-281345495), flag);
		dictionary2.Add(Strings.dkd(-281459736), intPtr.ToInt64());
		dictionary2.Add(Strings.dkd(-281297176), topmost);
		dictionary2.Add(Strings.dkd(-281378009), value);
		return dictionary2;
	}

	private sealed partial class WindowProbe
	{
		/// <summary>
		/// Filled by FindTargetWindow before enumeration and available to the enumeration callback.
		/// FoundWindow is read back once EnumWindows returns.
		/// </summary>
		public uint ProcessId;

		public long Marker;

		public global::System.IntPtr FoundWindow;
	}

	private delegate bool EnumWindowsProc(global::System.IntPtr hWnd, global::System.IntPtr lParam);

	/// <summary>
	/// Field order matches the native RECT layout of four 32-bit edges, as GetWindowRect fills
	/// them.
	/// </summary>
	private struct NativeRect
	{
		public int Left;

		public int Top;

		public int Right;

		public int Bottom;
	}
}
