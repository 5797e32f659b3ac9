using System;
using System.Collections.Generic;
using System.IO;
using quarerix;

internal sealed partial class CachedBinderHelper
{
	/// <summary>
	/// The failure result every entry point returns: success false and the reason.
	/// </summary>
	private static Dictionary<string, object> FailureResult(string error)
	{
		return new Dictionary<string, object>
		{
			{ "success", false },
			{ "error", error }
		};
	}

	/// <summary>
	/// Opens the editor's active project through the add-in's module manager. sessionHandle is the
	/// project's name and projectFolder its export folder (null when the project has no file yet).
	/// Fails with a reason when the add-in is not connected or no single project is active.
	/// </summary>
	private bool TryOpenProject(out dynamic project, out string sessionHandle, out string projectFolder, out string failureReason)
	{
		project = null;
		sessionHandle = null;
		projectFolder = null;
		failureReason = null;
		VbaModuleManager manager = Connect.GetInstance()?.GetModuleManager();
		if (manager == null)
		{
			failureReason = "The add-in is not connected to the VBA editor";
			return false;
		}
		project = manager.GetActiveProject();
		if (project == null)
		{
			failureReason = "No active VBA project";
			return false;
		}
		sessionHandle = (string)project.Name;
		try
		{
			projectFolder = manager.GetExportPath(project);
		}
		catch (Exception)
		{
			projectFolder = null;
		}
		return true;
	}

	/// <summary>
	/// Reads the layout XML in code, names the form targetModuleName when one is given, and builds
	/// it in project: an existing form of that name is rebuilt only with overwriteExisting. With
	/// screenshot, a picture of the built form is saved under projectFolder (or the temp folder)
	/// and its folder returned as backupPath. Parser and apply warnings come back in warnings.
	/// </summary>
	internal Dictionary<string, object> SetUserFormWithXSet(string code, string targetModuleName, bool overwriteExisting, bool screenshot, dynamic project, string sessionHandle, string projectFolder)
	{
		List<string> warnings = new List<string>();
		CallContext form;
		try
		{
			form = SchemaLoader.ParseText(code, warnings.Add);
		}
		catch (Exception ex)
		{
			return FailureResult("Failed to parse form files: " + ex.Message);
		}
		if (!string.IsNullOrWhiteSpace(targetModuleName))
		{
			form.SetName(targetModuleName.Trim());
		}
		if (string.IsNullOrWhiteSpace(form.GetName()))
		{
			return FailureResult("Form name is empty");
		}
		if (project == null)
		{
			return FailureResult("No active VBA project");
		}
		if (!overwriteExisting && FindUserForm(project, form.GetName()) != null)
		{
			return FailureResult("UserForm " + form.GetName() + " already exists");
		}
		object component;
		try
		{
			component = DynamicCallSites7.ResolveValue(form, (object)project, warnings.Add);
		}
		catch (Exception ex)
		{
			return FailureResult("Failed to build UserForm " + form.GetName() + ": " + ex.Message);
		}
		Dictionary<string, object> result = new Dictionary<string, object>
		{
			{ "success", true },
			{ "formName", form.GetName() },
			{ "projectName", sessionHandle },
			{ "controlCount", CollectTexts(form).Count },
			{ "warnings", warnings }
		};
		if (screenshot)
		{
			string folder = Path.Combine(string.IsNullOrEmpty(projectFolder) ? Path.GetTempPath() : projectFolder, "Backup", ToSafeFileName(form.GetName()));
			try
			{
				Directory.CreateDirectory(folder);
				ComDeployer.CaptureComponentPng(component, folder, true);
				result["backupPath"] = folder;
			}
			catch (Exception ex)
			{
				warnings.Add("No picture of " + form.GetName() + ": " + ex.Message);
			}
		}
		return result;
	}

	/// <summary>
	/// The UserForm (component type 3) named formName in project, ignoring case; null when there is
	/// none.
	/// </summary>
	private static dynamic FindUserForm(dynamic project, string formName)
	{
		foreach (dynamic component in project.VBComponents)
		{
			if (Convert.ToInt32(component.Type) == 3 && string.Equals((string)component.Name, formName, StringComparison.OrdinalIgnoreCase))
			{
				return component;
			}
		}
		return null;
	}

	/// <summary>
	/// The form name made safe as part of a file or folder name: each character a file name may
	/// not hold becomes '_'.
	/// </summary>
	private static string ToSafeFileName(string formName)
	{
		char[] invalid = Path.GetInvalidFileNameChars();
		char[] text = (formName ?? string.Empty).ToCharArray();
		for (int i = 0; i < text.Length; i++)
		{
			if (Array.IndexOf(invalid, text[i]) >= 0)
			{
				text[i] = '_';
			}
		}
		return new string(text);
	}

	/// <summary>
	/// The names of every control in the layout, depth first: the controls, a frame's nested
	/// controls and the controls on each page of a page control.
	/// </summary>
	private static List<string> CollectTexts(CallContext form)
	{
		List<string> names = new List<string>();
		if (form.GetControls() != null)
		{
			CollectTexts(form.GetControls(), names);
		}
		return names;
	}

	private static void CollectTexts(List<ConfigNode> nodes, List<string> names)
	{
		foreach (ConfigNode node in nodes)
		{
			names.Add(node.GetName());
			if (node.GetChildren() != null)
			{
				CollectTexts(node.GetChildren(), names);
			}
			foreach (SyncState page in node.GetPages())
			{
				if (page.GetEntries() != null)
				{
					CollectTexts(page.GetEntries(), names);
				}
			}
		}
	}
}
