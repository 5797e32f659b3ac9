/*
 * Captures and checks the identity of the host process for a workspace folder. RunSingleInstance
 * takes a named mutex derived from the folder path and builds a JSON record holding the folder,
 * the add-in or host document path, the process image, its category, id, start time and write
 * time. It stores that record through a temp file, and for processes in the second category it
 * also records a parent process found from the command line. ValidateInfo later checks such a
 * record against expected paths and throws on any mismatch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static class ProcessIdentity
{
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

	internal static string ClassifyProcess(string path)
	{
		// Only the lower-cased file name is compared, so any directory matches, and an
		// unrecognised name throws instead of returning a default.
		string fileName = Path.GetFileName(path).ToLowerInvariant();
		if (fileName == Strings.Get(-281344558) || fileName == Strings.Get(-281344574) || fileName == Strings.Get(-281344592) || fileName == Strings.Get(-281344593))
		{
			return Strings.Get(-281344669);
		}
		if (fileName == Strings.Get(-281344625) || fileName == Strings.Get(-281344655) || fileName == Strings.Get(-281344614))
		{
			return Strings.Get(-281344684);
		}
		throw new InvalidOperationException(Strings.Get(-281344678) + path);
	}

	internal static string GetProcessImagePath(Process process)
	{
		// Sized for extended-length Windows paths; size goes in as the buffer capacity and comes
		// back as the number of characters written.
		StringBuilder buffer = new StringBuilder(32768);
		int size = buffer.Capacity;
		if (!QueryFullProcessImageName(process.Handle, 0, buffer, ref size))
		{
			throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
		}
		return Path.GetFullPath(buffer.ToString());
	}

	internal static bool PathsEqual(string first, string second)
	{
		if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second))
		{
			// Both paths are normalised with GetFullPath before an ordinal case-insensitive
			// compare, so relative and differently cased forms of one path are equal, and a blank
			// input never equals anything.
			return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	internal static JObject BuildCurrentProcessInfo(string baseDirectory, string addinPath)
	{
		using (Process current = Process.GetCurrentProcess())
		{
			return BuildProcessInfo(current, baseDirectory, addinPath);
		}
	}

	internal static JObject BuildProcessInfo(Process process, string baseDirectory, string addinPath)
	{
		string imagePath = GetProcessImagePath(process);
		// ValidateInfo requires version 1; the last field starts out false, and ValidateInfo
		// rejects records where it is true unless allowFlagged is set.
		JObject info = new JObject
		{
			[Strings.Get(-281344729)] = 1,
			[Strings.Get(-281344727)] = Path.GetFullPath(baseDirectory),
			[Strings.Get(-281344763)] = Path.GetFullPath(addinPath),
			[Strings.Get(-281344784)] = imagePath,
			[Strings.Get(-281344787)] = ClassifyProcess(imagePath),
			[Strings.Get(-281344803)] = process.Id,
			[Strings.Get(-281344823)] = process.StartTime.ToUniversalTime().Ticks,
			[Strings.Get(-281344856)] = DateTime.UtcNow.ToString(Strings.Get(-281344892)),
			[Strings.Get(-281344884)] = false
		};
		// Only the second category gets a parent entry; FindParentProcessInfo may return null, and
		// ValidateInfo then skips its parent checks.
		if ((string)info[Strings.Get(-281344787)] == Strings.Get(-281344684))
		{
			info[Strings.Get(-281344897)] = FindParentProcessInfo(process);
		}
		return info;
	}

	internal static JObject FindParentProcessInfo(Process process)
	{
		string imagePath = GetProcessImagePath(process);
		string commandLine = GetProcessCommandLine(process.Id);
		Match match = Regex.Match(commandLine, Strings.Get(-281344919), RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			// With no id in the command line the method returns null, unless the command line
			// matches this second pattern, in which case it throws.
			if (Regex.IsMatch(commandLine, Strings.Get(-281344990), RegexOptions.IgnoreCase))
			{
				throw new InvalidOperationException(Strings.Get(-281345024));
			}
			return null;
		}
		int parentId = int.Parse(match.Groups[1].Value);
		using (Process parent = Process.GetProcessById(parentId))
		{
			string parentImagePath = GetProcessImagePath(parent);
			// The parent is accepted only if its image has the fixed file name, sits in the same
			// folder as the child's image, started no later than the child, and has a command line
			// that matches a further pattern.
			if (!string.Equals(Path.GetFileName(parentImagePath), Strings.Get(-281344625), StringComparison.OrdinalIgnoreCase) || !PathsEqual(Path.GetDirectoryName(parentImagePath), Path.GetDirectoryName(imagePath)) || parent.StartTime.ToUniversalTime() > process.StartTime.ToUniversalTime() || !Regex.IsMatch(GetProcessCommandLine(parentId), Strings.Get(-281344061), RegexOptions.IgnoreCase))
			{
				throw new InvalidOperationException(Strings.Get(-281344095));
			}
			return new JObject
			{
				[Strings.Get(-281344784)] = parentImagePath,
				[Strings.Get(-281344803)] = parentId,
				[Strings.Get(-281344823)] = parent.StartTime.ToUniversalTime().Ticks
			};
		}
	}

	private static string GetProcessCommandLine(int processId)
	{
		using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Strings.Get(-281344116) + processId))
		{
			// The WMI query has a three-second limit; the first result decides the answer, and an
			// empty command line or no result at all throws.
			searcher.Options.Timeout = TimeSpan.FromSeconds(3.0);
			using (ManagementObjectCollection results = searcher.Get())
			{
				foreach (ManagementObject item in results)
				{
					using (item)
					{
						string text = Convert.ToString(item[Strings.Get(-281344191)]);
						if (string.IsNullOrWhiteSpace(text))
						{
							throw new InvalidOperationException(Strings.Get(-281344193));
						}
						return text;
					}
				}
			}
		}
		throw new InvalidOperationException(Strings.Get(-281344258));
	}

	internal static void RunSingleInstance(string baseDirectory, string addinPath)
	{
		// Every failure, including mutex, WMI and file errors, is swallowed, so callers get no
		// sign that the record was not written.
		try
		{
			using (System.Threading.Mutex mutex = new System.Threading.Mutex(initiallyOwned: false, ComputeMutexName(Path.GetFullPath(baseDirectory))))
			{
				bool acquired;
				try
				{
					// With a zero timeout, a mutex already held by another instance makes this
					// call skip writing instead of waiting; an abandoned mutex is still owned by
					// this thread, so it counts as acquired.
					acquired = mutex.WaitOne(0);
				}
				catch (System.Threading.AbandonedMutexException)
				{
					acquired = true;
				}
				if (acquired)
				{
					try
					{
						WriteInfoFile(baseDirectory, BuildCurrentProcessInfo(baseDirectory, addinPath));
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Records the host process that exported a workspace (VbaModuleManager.ExportProject): writes
	/// the identity file for the workspace folder and the host document, as RunSingleInstance does.
	/// </summary>
	internal static void Save(string baseDirectory, string hostFile)
	{
		RunSingleInstance(baseDirectory, hostFile);
	}

	internal static string ComputeMutexName(string path)
	{
		using (SHA256 sha = SHA256.Create())
		{
			// The full path is stripped of trailing slashes and upper-cased before hashing, so
			// C:\Work\ and c:\work give the same mutex name, which is a fixed prefix plus the
			// SHA-256 hex text with one substring removed.
			return Strings.Get(-281344289) + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).TrimEnd(new char[2] { '\\', '/' }).ToUpperInvariant()))).Replace(Strings.Get(-281344324), string.Empty);
		}
	}

	internal static void WriteInfoFile(string baseDirectory, JObject info)
	{
		string tempDirectory = Path.Combine(baseDirectory, Strings.Get(-281344348));
		Directory.CreateDirectory(tempDirectory);
		// Writing the JSON to its own GUID-named temp file first means the target is only replaced
		// or created from a file that has been written in full.
		string tempPath = Path.Combine(tempDirectory, Strings.Get(-281344344) + Guid.NewGuid().ToString(Strings.Get(-281344380)) + Strings.Get(-281344372));
		string targetPath = Path.Combine(baseDirectory, Strings.Get(-281344397));
		try
		{
			File.WriteAllText(tempPath, info.ToString(Formatting.Indented, Array.Empty<JsonConverter>()), new UTF8Encoding(false));
			if (File.Exists(targetPath))
			{
				File.Replace(tempPath, targetPath, null);
			}
			else
			{
				File.Move(tempPath, targetPath);
			}
		}
		finally
		{
			if (File.Exists(tempPath))
			{
				File.Delete(tempPath);
			}
		}
	}

	internal static void ValidateInfo(JObject info, string baseDirectory, string addinPath, bool allowFlagged)
	{
		int? version = (int?)info[Strings.Get(-281344729)];
		// The version and both recorded paths must match the caller's values before the process
		// fields are read.
		if (version != 1 || !PathsEqual((string)info[Strings.Get(-281344727)], baseDirectory) || !PathsEqual((string)info[Strings.Get(-281344763)], addinPath))
		{
			throw new InvalidOperationException(Strings.Get(-281344432));
		}
		string imagePath = (string)info[Strings.Get(-281344784)];
		bool identityValid = false;
		if (!string.IsNullOrWhiteSpace(imagePath) && Path.IsPathRooted(imagePath) && string.Equals(ClassifyProcess(imagePath), (string)info[Strings.Get(-281344787)], StringComparison.OrdinalIgnoreCase))
		{
			int? processId = (int?)info[Strings.Get(-281344803)];
			// Lifted comparisons are false for null, so a missing id or start time passes these
			// two tests; the explicit null checks below catch that case.
			if (!(processId <= 0))
			{
				long? startTicks = (long?)info[Strings.Get(-281344823)];
				if (!(startTicks <= 0L) && info[Strings.Get(-281344803)] != null && info[Strings.Get(-281344823)] != null)
				{
					identityValid = true;
				}
			}
		}
		if (!identityValid)
		{
			throw new InvalidOperationException(Strings.Get(-281344465));
		}
		if (!allowFlagged && (bool?)info[Strings.Get(-281344884)] == true)
		{
			throw new InvalidOperationException(Strings.Get(-281345556));
		}
		JObject parent = info[Strings.Get(-281344897)] as JObject;
		if (parent == null)
		{
			return;
		}
		// A parent entry passes only for the second category, with the fixed parent file name, in
		// the child's image folder, with a positive id and start time, and with an id that differs
		// from the child's; anything else falls through to the throw.
		if ((string)info[Strings.Get(-281344787)] == Strings.Get(-281344684) && string.Equals(Path.GetFileName((string)parent[Strings.Get(-281344784)]), Strings.Get(-281344625), StringComparison.OrdinalIgnoreCase) && PathsEqual(Path.GetDirectoryName((string)parent[Strings.Get(-281344784)]), Path.GetDirectoryName(imagePath)))
		{
			int? parentId = (int?)parent[Strings.Get(-281344803)];
			if (parentId > 0)
			{
				long? parentTicks = (long?)parent[Strings.Get(-281344823)];
				if (parentTicks > 0L && parentId != (int?)info[Strings.Get(-281344803)])
				{
					return;
				}
			}
		}
		throw new InvalidOperationException(Strings.Get(-281345839));
	}
}
