/*
 * Writes program components out as files under baseDirectory, deletes them again by name, and
 * keeps a per-name entry in a JSON manifest file in step with both operations. Saving and deleting
 * are each wrapped in a sync start message and a matching end message. In between, they send one
 * sync request naming the affected relative path. These messages go out only when the exporter is
 * not busy, the active check passes and a project key exists. TryRegister separately records a
 * content-hash cache entry under syncLock and hands follow-up work to the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using quarerix;

internal sealed partial class ComponentExporter
{
	#region Methods
	/// <summary>
	/// Returns true only after the file and its manifest entry are written. A null path, null
	/// content or any exception returns false, and the finally block still sends the end message
	/// whenever a start message went out.
	/// </summary>
	private bool TrySaveFile(dynamic component)
	{
		string filePath;
		string projectKey = GetProjectKey();
		string directoryName;
		// Captured once at entry, so a busy flag that changes mid-save cannot produce an end
		// message without its start.
		bool canNotify = !isBusy;
		bool started = false;
		bool saved = false;
		filePath = null;
		try
		{
			if (canNotify && EvaluateActiveCheck() && !string.IsNullOrEmpty(projectKey))
			{
				GetChangeHandler()?.Invoke(SyncMessage.CreateSyncStartMessage(projectKey));
				started = true;
			}
			dynamic componentName = component.Name;
			filePath = ResolvePath(component);
			if (string.IsNullOrEmpty(filePath))
			{
				return false;
			}
			directoryName = Path.GetDirectoryName(filePath);
			if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			// Type 3 components are exported by ComDeployer into the target directory. All other
			// types are written from ReadFirstElement's text as UTF-8 without a byte-order mark.
			if ((int)component.Type == 3)
			{
				ComDeployer.ExportForm(component, directoryName, true);
				WriteMetadata(component, filePath);
			}
			else
			{
				string text3 = ReadFirstElement(component);
				if (text3 == null)
				{
					return false;
				}
				File.WriteAllText(filePath, text3, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
				File.SetLastWriteTime(filePath, DateTime.Now);
				WriteMetadata(component, filePath);
			}
			if (canNotify && EvaluateActiveCheck() && !string.IsNullOrEmpty(projectKey))
			{
				// Derives the path relative to baseDirectory by also dropping the separator. For
				// example, base C:\p and file C:\p\src\A.bas give src/A.bas. This requires
				// filePath to lie under baseDirectory.
				string arg = filePath.Substring(baseDirectory.Length + 1).Replace('\\', '/');
				GetChangeHandler()?.Invoke(SyncMessage.BuildSyncRequestMessage(projectKey, SyncSender.VbeSync, new List<string> { arg }, null));
			}
			saved = true;
		}
		catch (Exception)
		{
		}
		finally
		{
			if (started)
			{
				GetChangeHandler()?.Invoke(SyncMessage.CreateSyncEndMessage(projectKey));
			}
		}
		return saved;
	}

	/// <summary>
	/// Removes the component's folder if it exists. Otherwise it deletes both candidate files, then
	/// the first matching file in the scanned folder. text2 keeps the last path actually deleted,
	/// and a sync request is sent only if something was removed.
	/// </summary>
	private void DeleteEntry(string name)
	{
		string text = GetProjectKey();
		bool canNotify = !isBusy;
		bool started = false;
		string text2 = null;
		try
		{
			if (canNotify && EvaluateActiveCheck() && !string.IsNullOrEmpty(text))
			{
				GetChangeHandler()?.Invoke(SyncMessage.CreateSyncStartMessage(text));
				started = true;
			}
			string path3 = Path.Combine(baseDirectory, Strings.dkd(-281343339), name);
			if (Directory.Exists(path3))
			{
				Directory.Delete(path3, recursive: true);
				text2 = path3;
			}
			else
			{
				string[] array = new string[2]
				{
				Path.Combine(baseDirectory, Strings.dkd(-281343431), name + Strings.dkd(-281343423)),
				Path.Combine(baseDirectory, Strings.dkd(-281343436), name + Strings.dkd(-281343398))
				};
				foreach (string text3 in array)
				{
					if (File.Exists(text3))
					{
						File.Delete(text3);
						text2 = text3;
					}
				}
				string path4 = Path.Combine(baseDirectory, Strings.dkd(-281294996));
				if (Directory.Exists(path4))
				{
					foreach (string file in Directory.GetFiles(path4, Strings.dkd(-281383864)))
					{
						string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);
						if (fileNameWithoutExtension.StartsWith(name + Strings.dkd(-281331899), StringComparison.OrdinalIgnoreCase) || fileNameWithoutExtension.Equals(name, StringComparison.OrdinalIgnoreCase))
						{
							File.Delete(file);
							text2 = file;
							// Stops after the first match, so at most one file from this folder is
							// deleted per call.
							break;
						}
					}
				}
			}
			// Runs even when no file was found, so a stale manifest entry is still dropped.
			RemoveMetadata(name);
			if (canNotify && EvaluateActiveCheck() && !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(text2))
			{
				string arg = text2.Substring(baseDirectory.Length + 1).Replace('\\', '/');
				GetChangeHandler()?.Invoke(SyncMessage.BuildSyncRequestMessage(text, SyncSender.VbeSync, new List<string> { arg }, null));
			}
		}
		catch (Exception)
		{
		}
		finally
		{
			if (started)
			{
				GetChangeHandler()?.Invoke(SyncMessage.CreateSyncEndMessage(text));
			}
		}
	}

	/// <summary>
	/// Only updates a manifest that already exists; it never creates one. rootPath, when given,
	/// replaces baseDirectory both for locating the manifest and for making the relative path. An
	/// existing entry with the same component name is overwritten.
	/// </summary>
	private void WriteMetadata(dynamic component, string filePath, string rootPath = null)
	{
		try
		{
			string text = ((!string.IsNullOrEmpty(rootPath)) ? rootPath : baseDirectory);
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			string text2 = Path.Combine(text, Strings.dkd(-281342312));
			if (!File.Exists(text2))
			{
				return;
			}
			JObject defaultValue = JObject.Parse(FileReader.ReadTextDetectEncoding(text2));
			if (defaultValue[Strings.dkd(-281342371)] == null)
			{
				defaultValue[Strings.dkd(-281342371)] = new JObject();
			}
			string arg = filePath.Substring(text.Length + 1).Replace('\\', '/');
			string text3 = MapStatusCode((int)component.Type);
			defaultValue[Strings.dkd(-281342371)][component.Name] = new JObject
		{
			[Strings.dkd(-281345224)] = component.Name,
			[Strings.dkd(-281345310)] = text3,
			[Strings.dkd(-281342430)] = arg,
			[Strings.dkd(-281383401)] = DateTime.Now.ToString(Strings.dkd(-281344892))
		};
			FileReader.WriteTextUtf8(text2, defaultValue.ToString(Newtonsoft.Json.Formatting.Indented));
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Type 1 and any unlisted type map to the same value.
	/// </summary>
	private string MapStatusCode(int type)
	{
		switch (type)
		{
			case 1:
				return Strings.dkd(-281383422);
			case 2:
				return Strings.dkd(-281384449);
			case 3:
				return Strings.dkd(-281331651);
			case 100:
				return Strings.dkd(-281384467);
			default:
				return Strings.dkd(-281383422);
		}
	}

	private void RemoveMetadata(string name)
	{
		try
		{
			string text = Path.Combine(baseDirectory, Strings.dkd(-281342312));
			if (!File.Exists(text))
			{
				return;
			}
			JObject defaultValue = JObject.Parse(FileReader.ReadTextDetectEncoding(text));
			// The file is rewritten only when the named entry is present, so deleting an unknown
			// name leaves the manifest untouched.
			if (defaultValue[Strings.dkd(-281342371)] != null && defaultValue[Strings.dkd(-281342371)][name] != null)
			{
				(defaultValue[Strings.dkd(-281342371)] as JObject)?.Remove(name);
				FileReader.WriteTextUtf8(text, defaultValue.ToString(Newtonsoft.Json.Formatting.Indented));
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Returns false on hold or after disposal. It returns true both when the stored hash already
	/// matches, in which case nothing is stored or queued, and when a new entry is stored and
	/// HandleNotification is queued.
	/// </summary>
	private bool TryRegister(dynamic component, string filePath, string contentHash)
	{
		if (IsHoldActive())
		{
			return false;
		}
		string text = component.Name;
		int type = component.Type;
		string text2 = ResolvePath(component, moduleNameOverride: text);
		lock (syncLock)
		{
			if (disposed)
			{
				return false;
			}
			if (contentHashes.ContainsKey(text) && contentHashes[text] == contentHash)
			{
				return true;
			}
			CacheItem cacheItem = new CacheItem();
			cacheItem.SetProjectName(text);
			cacheItem.SetProjectId(type);
			cacheItem.SetProjectPath(text2);
			cacheItem.SetModuleName(filePath);
			cacheItem.SetModuleKind(contentHash);
			cacheItem.SetModifiedAt(DateTime.Now);
			entries[text] = cacheItem;
		}
		// Queued after the lock is released, so HandleNotification runs on a pool thread and the
		// caller does not wait for it.
		ThreadPool.QueueUserWorkItem(HandleNotification);
		return true;
	}
	#endregion
}
