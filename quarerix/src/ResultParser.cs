/// <summary>
/// Classifies a rooted directory path by probing it and a required entry inside it, returning a
/// workspace state and, for the failure states other than Missing, a detail message through the out
/// parameter.
/// </summary>
internal static class ResultParser
{
	internal static WorkspacePathState CheckDirectoryAccess(string path, out string lateDetail)
	{
		lateDetail = null;
		// Empty, whitespace or relative paths are rejected before touching the file system.
		if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathRooted(path))
		{
			lateDetail = Strings.Get(-281380572);
			return WorkspacePathState.PathUnavailable;
		}
		try
		{
			System.IO.FileAttributes attributes;
			try
			{
				attributes = System.IO.File.GetAttributes(path);
			}
			catch (System.IO.FileNotFoundException) { return WorkspacePathState.Missing; }
			catch (System.IO.DirectoryNotFoundException) { return WorkspacePathState.Missing; }
			// An existing non-directory throws so the outer catch reports Unreadable with the
			// exception message.
			if ((attributes & System.IO.FileAttributes.Directory) == 0)
			{
				throw new System.IO.IOException(Strings.Get(-281380607));
			}
			try
			{
				string required = System.IO.Path.Combine(path, Strings.Get(-281342312));
				if ((System.IO.File.GetAttributes(required) & System.IO.FileAttributes.Directory) != 0)
				{
					throw new System.IO.IOException(Strings.Get(-281380626));
				}
				// Opening for read with ReadWrite sharing proves the entry is readable even while
				// another process writes it.
				using (System.IO.File.Open(required, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
				{
				}
				return WorkspacePathState.Ready;
			}
			catch (System.IO.FileNotFoundException) { }
			catch (System.IO.DirectoryNotFoundException) { }
			// Reached only when the required entry is absent.
			lateDetail = Strings.Get(-281380675);
			return WorkspacePathState.Incomplete;
		}
		catch (System.Exception exception)
		{
			lateDetail = Strings.Get(-281380818) + exception.Message;
			return WorkspacePathState.Unreadable;
		}
	}
}
