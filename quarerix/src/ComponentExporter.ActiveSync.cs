/*
 * Checks one VBA component of the project at projectPath, chosen by GetActiveComponent, for a
 * change and passes a changed one on. It reads the component's first element and hashes it, then
 * compares the hash under syncLock with the hash stored for the component's name. A changed type 3
 * component is archived and its hash and time are recorded here. Any other type goes to
 * TryRegister.
 */
using System;
using quarerix;

internal sealed partial class ComponentExporter
{
	public void SyncModules()
	{
		if (disposed || string.IsNullOrEmpty(projectPath) || application == null)
		{
			return;
		}
		// Disposing the source releases objects wrapped by Track.
		using (DynamicSource source = new DynamicSource())
		{
			// Any exception ends the sync silently, and the using block still disposes every
			// tracked object.
			try
			{
				if (moduleManager == null)
				{
					moduleManager = new VbaModuleManager(application);
				}
				dynamic project = source.Track(moduleManager.FindProjectByPath(projectPath));
				if (project == null)
				{
					return;
				}
				dynamic component = source.Track(GetActiveComponent(project));
				if (component == null)
				{
					return;
				}
				string key = (string)component.Name;
				dynamic content = ReadFirstElement(component);
				if (content == null)
				{
					return;
				}
				dynamic hash = HashToBase64(content);
				bool changed = false;
				lock (syncLock)
				{
					// An existing entry forces a change, so the component is processed again even
					// when its hash matches.
					if (entries.ContainsKey(key))
					{
						entries.Remove(key);
						changed = true;
					}
					if (contentHashes.ContainsKey(key))
					{
						if (contentHashes[key] != hash)
						{
							changed = true;
						}
					}
					else
					{
						changed = true;
					}
				}
				if (!changed)
				{
					return;
				}
				// Only in this branch are the hash and time stored here, after ArchiveDirectory
				// returns.
				if ((int)component.Type == 3)
				{
					ArchiveDirectory(component);
					lock (syncLock)
					{
						contentHashes[key] = hash;
						lastSyncTimes[key] = DateTime.Now;
					}
				}
				else
				{
					TryRegister(component, content, hash);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
