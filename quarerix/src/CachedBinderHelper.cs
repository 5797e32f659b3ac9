/*
 * Loads, restores or replaces UserForms in a VBA project and reports each outcome as a dictionary
 * with a "success" key. DispatchRequest checks the code, opens the active project and passes the
 * open project to SetUserFormWithXSet. DescribeUserForm takes one of three paths. With createNew
 * it parses the form file, snapshots the form and runs a fresh resolver. Without a path it
 * reattaches the layout held by CleanupService. With a path it restores the layout from that file.
 * CreateResolver opens the project up front and returns the Execute delegate of a context holding
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using quarerix.UserConfig;

internal sealed partial class CachedBinderHelper
{
	/// <summary>
	/// Returns the failure object from FailureResult for blank code or when no project can be opened;
	/// otherwise the result of SetUserFormWithXSet.
	/// </summary>
	public object DispatchRequest(string code, string targetModuleName, bool overwriteExisting, bool screenshot)
	{
		// Whitespace-only code counts as blank, so no project is opened for it.
		if (string.IsNullOrWhiteSpace(code))
		{
			return FailureResult("ExplicitCode is empty");
		}
		dynamic activeVbProject;
		string vbeSessionHandle;
		string vbeState;
		string failureReason;
		if (!TryOpenProject(out activeVbProject, out vbeSessionHandle, out vbeState, out failureReason))
		{
			return FailureResult(failureReason);
		}
		return SetUserFormWithXSet(code, targetModuleName, overwriteExisting, screenshot, activeVbProject, vbeSessionHandle, vbeState);
	}

	public object DescribeUserForm(string formFilePath, bool createNew)
	{
		// Only the length of the path is logged, not the path itself.
		int currentManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
		System.Threading.ApartmentState apartmentState = System.Threading.Thread.CurrentThread.GetApartmentState();
		LogWriter.WriteLog(string.Format(Strings.dkd(-281469293), currentManagedThreadId, apartmentState, formFilePath?.Length ?? 0, createNew));
		if (createNew)
		{
			if (string.IsNullOrWhiteSpace(formFilePath))
			{
				return FailureResult("FormFilePath is empty");
			}
			CallContext formInfo;
			try
			{
				// A parse error becomes a failure result instead of propagating to the caller.
				formInfo = SchemaLoader.ParseText(formFilePath, null);
			}
			catch (Exception ex)
			{
				return FailureResult("Failed to parse form files: " + ex.Message);
			}
			if (string.IsNullOrWhiteSpace(formInfo.GetName()))
			{
				return FailureResult("Form name is empty");
			}
			// The snapshot is taken before the resolver loads the file, so it captures the form as
			// it stood beforehand.
			SaveFormBackup(formInfo.GetName());
			LogWriter.WriteLog("Target form is " + formInfo.GetName() + " and a new picture link was generated");
			var session = CreateResolver(includeBackupPath: true)(formFilePath, false);
			// The picture link is added only when "success" holds a boolean true; a missing key or
			// a non-bool value leaves the result unchanged.
			if (session != null && session.ContainsKey("success") && session["success"] is bool && (bool)session["success"])
			{
				session["pictureLink"] = "Small_VP_Backup_" + formInfo.GetName() + "_Backup.png";
			}
			return session ?? FailureResult("Failed to load UserForm");
		}
		// On the non-create branch, an empty path means reattaching the layout that CleanupService
		// is holding.
		if (string.IsNullOrWhiteSpace(formFilePath))
		{
			if (!CleanupService.HasHeldLayout())
			{
				return FailureResult("No VBE backup handle is available");
			}
			string handle = CleanupService.GetHeldFormName();
			if (!CleanupService.RestoreLayout(CreateResolver(includeBackupPath: false)))
			{
				return FailureResult("Failed to reattach VBE backup handle");
			}
			// formName falls back to "Unknown" for a null held name, but the pictureLink
			// concatenation turns null into an empty string.
			return new Dictionary<string, object>
			{
				{ "success", true },
				{ "formName", handle ?? "Unknown" },
				{ "pictureLink", "Small_VP_Backup_" + handle + "_Backup.png" }
			};
		}
		CallContext formInfo2;
		try
		{
			formInfo2 = SchemaLoader.ParseText(formFilePath, null);
		}
		catch (Exception ex2)
		{
			return FailureResult("Failed to parse form files: " + ex2.Message);
		}
		if (string.IsNullOrWhiteSpace(formInfo2.GetName()))
		{
			return FailureResult("Form name is empty");
		}
		SaveFormBackup(formInfo2.GetName());
		if (!CleanupService.RestoreLayout(formFilePath, CreateResolver(includeBackupPath: false)))
		{
			return FailureResult("Failed to restore VBE backup handle");
		}
		return new Dictionary<string, object>
		{
			{ "success", true },
			{ "formName", formInfo2.GetName() },
			{ "controlCount", CollectTexts(formInfo2).Count },
			{ "pictureLink", "Small_VP_Backup_" + formInfo2.GetName() + "_Backup.png" }
		};
	}

	/// <summary>
	/// Every failure, including a disabled setting, a closed project or a missing form, simply
	/// returns, and exceptions are swallowed, so a backup problem never blocks the load or restore.
	/// </summary>
	private void SaveFormBackup(string formName)
	{
		try
		{
			// Passing false leaves the decision to the PreserveUserFormBackupOnGenerate setting
			// alone.
			if (!IsBackupEnabled(false))
			{
				return;
			}
			dynamic project;
			string sessionHandle;
			string backupRoot;
			string failureReason;
			if (!TryOpenProject(out project, out sessionHandle, out backupRoot, out failureReason))
			{
				return;
			}
			dynamic target = FindUserForm(project, formName);
			if (target == null)
			{
				return;
			}
			DateTime now = DateTime.Now;
			// The timestamp includes milliseconds, so two backups taken in the same second still
			// get separate folders.
			string text = now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture);
			string sanitizedFormName = ToSafeFileName(formName);
			string text2;
			// backupRoot is the third out value of TryOpenProject; when it is empty, the backup
			// goes under the system temp folder instead.
			if (!string.IsNullOrEmpty(backupRoot))
			{
				text2 = Path.Combine(backupRoot, "Backup", sanitizedFormName + "_" + text);
			}
			else
			{
				text2 = Path.Combine(Path.GetTempPath(), "VBE_UserForm_Backup_" + sanitizedFormName + "_" + text);
			}
			Directory.CreateDirectory(text2);
			ComDeployer.CaptureComponentPng(target, text2, true);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// An explicit request always enables the backup; if reading the settings throws, only the
	/// explicit flag counts.
	/// </summary>
	private static bool IsBackupEnabled(bool explicitRequest)
	{
		try
		{
			return explicitRequest || AppSettings.Instance.PreserveUserFormBackupOnGenerate;
		}
		catch
		{
			return explicitRequest;
		}
	}

	private Func<string, bool, Dictionary<string, object>> CreateResolver(bool includeBackupPath)
	{
		ResolverContext context = new ResolverContext();
		context.Host = this;
		context.Verbose = includeBackupPath;
		int currentManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
		System.Threading.ApartmentState apartmentState = System.Threading.Thread.CurrentThread.GetApartmentState();
		LogWriter.WriteLog(string.Format(Strings.dkd(-281470214), currentManagedThreadId, apartmentState));
		// These fields are cleared first, so they stay null if TryOpenProject throws before
		// assigning them.
		context.Instance = null;
		context.MethodName = null;
		context.SourceName = null;
		try
		{
			string failureReason;
			// The out parameters write straight into the context fields that Execute will later
			// read.
			bool value = TryOpenProject(out context.Instance, out context.MethodName, out context.SourceName, out failureReason);
			LogWriter.WriteLog(string.Format(Strings.dkd(-281470363), value, (context.Instance != null) ? Strings.dkd(-281349708) : Strings.dkd(-281379135), context.MethodName ?? Strings.dkd(-281336305), context.SourceName ?? Strings.dkd(-281336305), failureReason ?? Strings.dkd(-281475684)));
		}
		catch (Exception ex)
		{
			LogWriter.WriteLog(Strings.dkd(-281475711) + ex.GetType().Name + Strings.dkd(-281329765) + ex.Message);
		}
		// The delegate is returned even when opening the project failed or threw, so the caller
		// must handle a context without a project.
		return context.Execute;
	}
}
