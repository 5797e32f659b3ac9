using System.Diagnostics;
using System.Reflection;

internal static class AppInfo
{
	/// <summary>
	/// Tries the file version, then the product version, from the assembly file. Falls back to the
	/// assembly's own version.
	/// </summary>
	internal static string GetAssemblyVersion()
	{
		Assembly assembly = typeof(AppInfo).Assembly;
		try
		{
			// Location is empty for an assembly loaded from bytes, so the file lookup is skipped.
			if (!string.IsNullOrWhiteSpace(assembly.Location))
			{
				FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
				if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion))
				{
					return versionInfo.FileVersion;
				}
				if (!string.IsNullOrWhiteSpace(versionInfo.ProductVersion))
				{
					return versionInfo.ProductVersion;
				}
			}
		}
		catch
		{
		}
		return assembly.GetName().Version?.ToString() ?? Strings.dkd(-281379148);
	}
}
