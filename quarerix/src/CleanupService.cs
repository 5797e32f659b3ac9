using System;
using System.Collections.Generic;

/// <summary>
/// Holds the UserForm layout last restored into the editor (the "VBE backup handle"): its layout
/// XML and the form's name. A restore (RestoreLayout with a layout) builds the form through the resolver it
/// is given and holds the layout once that succeeds; a reattach (RestoreLayout without one) builds the held
/// layout again. The add-in drops the handle when it shuts down (DropHeldLayout).
/// </summary>
internal static class CleanupService
{
	private static readonly object HandleLock = new object();

	private static string heldLayout;

	private static string heldFormName;

	/// <summary>Whether a layout is held.</summary>
	public static bool HasHeldLayout()
	{
		lock (HandleLock)
		{
			return heldLayout != null;
		}
	}

	/// <summary>The held form's name; null when nothing is held.</summary>
	public static string GetHeldFormName()
	{
		lock (HandleLock)
		{
			return heldFormName;
		}
	}

	/// <summary>Builds the held layout again, over the form of the same name; false when nothing
	/// is held or the build fails.</summary>
	public static bool RestoreLayout(Func<string, bool, Dictionary<string, object>> resolver)
	{
		string layout = null;
		lock (HandleLock)
		{
			layout = heldLayout;
		}
		return layout != null && Succeeded(resolver(layout, true));
	}

	/// <summary>Builds layout over the form of the same name and, when that succeeds, holds it
	/// under the form name the build reports.</summary>
	public static bool RestoreLayout(string layout, Func<string, bool, Dictionary<string, object>> resolver)
	{
		Dictionary<string, object> result = resolver(layout, true);
		if (!Succeeded(result))
		{
			return false;
		}
		object formName;
		result.TryGetValue("formName", out formName);
		lock (HandleLock)
		{
			heldLayout = layout;
			heldFormName = formName as string;
		}
		return true;
	}

	/// <summary>Drops the held layout.</summary>
	public static void DropHeldLayout()
	{
		lock (HandleLock)
		{
			heldLayout = null;
			heldFormName = null;
		}
	}

	private static bool Succeeded(Dictionary<string, object> result)
	{
		object success;
		return result != null && result.TryGetValue("success", out success) && success is bool && (bool)success;
	}
}
