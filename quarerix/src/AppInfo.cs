/*
 * Reports a version string for its own assembly and an IPv4 address for the local machine. Both
 * methods catch exceptions from their lookups and fall back to a fixed value.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

internal static class AppInfo
{
	internal static string GetAssemblyVersion()
	{
		Assembly assembly = typeof(AppInfo).Assembly;
		// Tries the file's FileVersion, then its ProductVersion. Location is empty for an assembly
		// loaded from bytes, which skips to the assembly-name version, or to the Strings.dkd value
		// when that is null.
		try
		{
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

	/// <summary>
	/// The first IPv4 address of this machine that is not a loopback address, else 127.0.0.1.
	/// </summary>
	internal static string GetLocalIpAddress()
	{
		// Address order comes from the resolver, so with several adapters the pick follows that
		// order.
		try
		{
			IPAddress address = Dns.GetHostAddresses(Dns.GetHostName())
				.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
			if (address != null)
			{
				return address.ToString();
			}
		}
		catch
		{
		}
		return IPAddress.Loopback.ToString();
	}
}
