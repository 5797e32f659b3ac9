/*
 * Rebuilds the export folder for one component under baseDirectory and fills it through a static
 * ComDeployer member. Unless the exporter is busy, it then sends NotifySync the results of named
 * methods run on the exported files. A start message is paired with an end message in finally, so
 * the end message goes out even if the export throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed partial class ComponentExporter
{
	private void ArchiveDirectory(object @as)
	{
		// The name is read by a late-bound property get on the argument.
		dynamic name = @as.GetType().InvokeMember(Strings.dkd(-281345224), BindingFlags.GetProperty, null, @as, null);
		dynamic folder = Path.Combine(baseDirectory, Strings.dkd(-281343339), name);
		// Only top-level files are deleted, so a subfolder would make the non-recursive
		// Directory.Delete throw.
		if (Directory.Exists(folder))
		{
			foreach (dynamic file in Directory.GetFiles(folder))
			{
				File.Delete(file);
			}
			Directory.Delete(folder);
		}
		string projectKey = this.GetProjectKey();
		// Busy state is captured once, so the start message and post-export processing agree.
		bool notBusy = !this.isBusy;
		bool notified = false;
		try
		{
			if (notBusy && this.EvaluateActiveCheck() && !string.IsNullOrEmpty(projectKey))
			{
				this.GetChangeHandler()?.Invoke(SyncMessage.CreateSyncStartMessage(projectKey));
				notified = true;
			}
			typeof(ComDeployer).InvokeMember(Strings.dkd(-281383920), BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, null, new object[] { @as, folder, true });
			if (notBusy)
			{
				List<string> list = new List<string>();
				// Each of four formatted file names is checked, so list holds zero to four
				// entries.
				dynamic firstFile = Path.Combine(folder, string.Format(Strings.dkd(-281383929), name));
				if (File.Exists(firstFile))
				{
					list.Add(this.InvokeOwnMethod(Strings.dkd(-281383927), firstFile));
				}
				dynamic secondFile = Path.Combine(folder, string.Format(Strings.dkd(-281382916), name));
				if (File.Exists(secondFile))
				{
					list.Add(this.InvokeOwnMethod(Strings.dkd(-281382932), secondFile));
				}
				dynamic thirdFile = Path.Combine(folder, string.Format(Strings.dkd(-281382957), name));
				if (File.Exists(thirdFile))
				{
					list.Add(this.InvokeOwnMethod(Strings.dkd(-281382971), thirdFile));
				}
				dynamic fourthFile = Path.Combine(folder, string.Format(Strings.dkd(-281382968), name));
				if (File.Exists(fourthFile))
				{
					list.Add(this.InvokeOwnMethod(Strings.dkd(-281382982), fourthFile));
				}
				List<string> folderEntries = new List<string>();
				// The folder itself always contributes exactly one entry.
				folderEntries.Add(this.InvokeOwnMethod(Strings.dkd(-281383007), folder));
				this.NotifySync(list, folderEntries);
			}
		}
		finally
		{
			if (notified)
			{
				this.GetChangeHandler()?.Invoke(SyncMessage.CreateSyncEndMessage(projectKey));
			}
		}
	}

	private dynamic InvokeOwnMethod(string methodName, object argument)
	{
		// Any public or non-public instance method on the runtime type that matches the name and
		// takes one argument can be called here.
		return this.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, this, new object[] { argument });
	}
}
