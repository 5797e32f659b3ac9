internal static partial class WindowNative2
{
	private sealed partial class WindowProbe
	{
		/// <summary>
		/// EnumWindows callback of FindTargetWindow: among the shown, unowned top-level windows of
		/// ProcessId it keeps the largest one (area in Marker, handle in FoundWindow). Always goes
		/// on with the enumeration.
		/// </summary>
		internal bool KeepLargestWindow(global::System.IntPtr hWnd, global::System.IntPtr lParam)
		{
			uint owner;
			GetWindowThreadProcessId(hWnd, out owner);
			if (owner != ProcessId || !IsWindowVisible(hWnd) || GetAncestor(hWnd, 3u) != hWnd)
			{
				return true;
			}
			global::WindowNative2.NativeRect rect;
			if (!GetWindowRect(hWnd, out rect))
			{
				return true;
			}
			long area = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
			if (area > Marker)
			{
				Marker = area;
				FoundWindow = hWnd;
			}
			return true;
		}
	}
}
