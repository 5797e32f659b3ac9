/*
 * Keeps one JSON record file per running instance in a folder under the user's application data.
 * It uses these records on a later run to end leftover processes from earlier instances.
 * RegisterCurrent writes the current process's record and hooks exit and crash events so the
 * record is deleted again. CleanStaleInstances walks every record and drops those that cannot be
 * read, name a vanished process or name a reused ID. It kills a process only when it still looks
 * stale after a second check. All three public methods catch their own exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

internal static class StaleInstanceGuard
{
	/// <summary>
	/// The serialized shape of a record file. ProcessStartTime lets a later run tell a reused
	/// process ID apart from the process that wrote the record, and it may be null.
	/// </summary>
	private sealed class ProcessRecord
	{
		private int pid;

		private string processName;

		private string startTime;

		private string processStartTime;

		public int Pid
		{
			get
			{
				return pid;
			}
			set
			{
				pid = value;
			}
		}

		public string ProcessName
		{
			get
			{
				return processName;
			}
			set
			{
				processName = value;
			}
		}

		public string StartTime
		{
			get
			{
				return startTime;
			}
			set
			{
				startTime = value;
			}
		}

		public string ProcessStartTime
		{
			get
			{
				return processStartTime;
			}
			set
			{
				processStartTime = value;
			}
		}
	}

	private static readonly string recordDirectory;

	static StaleInstanceGuard()
	{
		recordDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.dkd(-281336764));
	}

	private static bool IsActiveInstance(int processId)
	{
		return ApplicationState.IsInstanceActive(processId);
	}

	public static void CleanStaleInstances()
	{
		try
		{
			EnsureDirectory();
			string[] files = Directory.GetFiles(recordDirectory, Strings.dkd(-281365290));
			System.Collections.Generic.List<string> killed = new System.Collections.Generic.List<string>();
			LogWriter.WriteLog(string.Format(Strings.dkd(-281365297), files.Length));
			// The current process's own record is skipped below, so a run never kills itself.
			int currentId = Process.GetCurrentProcess().Id;
			string[] array = files;
			for (int i = 0; i < array.Length; i++)
			{
				ProcessRecord record = null;
				try
				{
					record = JsonConvert.DeserializeObject<ProcessRecord>(File.ReadAllText(array[i]));
				}
				catch
				{
					TryDelete(array[i]);
					continue;
				}
				if (record == null || record.Pid <= 0)
				{
					TryDelete(array[i]);
					continue;
				}
				if (record.Pid == currentId)
				{
					continue;
				}
				Process process = null;
				try
				{
					process = Process.GetProcessById(record.Pid);
				}
				catch
				{
					LogWriter.WriteLog(string.Format(Strings.dkd(-281365410), record.Pid));
					TryDelete(array[i]);
					continue;
				}
				// A process that now holds the ID but started at a different time is unrelated, so
				// the record is removed and that process is left running.
				if (IsPidReused(process, record))
				{
					LogWriter.WriteLog(string.Format(Strings.dkd(-281365493), record.Pid));
					TryDelete(array[i]);
				}
				else
				{
					// A process that is not stale keeps its record, so a later run checks it
					// again.
					if (!IsStaleInstance(process, record.ProcessName))
					{
						LogWriter.WriteLog(string.Format(Strings.dkd(-281366165), record.Pid, process.ProcessName));
						continue;
					}
					LogWriter.WriteLog(string.Format(Strings.dkd(-281364572), record.Pid, process.ProcessName, 2000));
					// Waiting two seconds and checking again spares an instance that is shutting
					// down or becoming active. Refresh discards cached process details so the
					// second check reads current values.
					Thread.Sleep(2000);
					try
					{
						process.Refresh();
					}
					catch
					{
					}
					if (process.HasExited)
					{
						LogWriter.WriteLog(string.Format(Strings.dkd(-281364719), record.Pid));
						TryDelete(array[i]);
					}
					else if (!IsStaleInstance(process, record.ProcessName))
					{
						LogWriter.WriteLog(string.Format(Strings.dkd(-281364788), record.Pid));
					}
					else
					{
						LogWriter.WriteLog(string.Format(Strings.dkd(-281364889), record.Pid));
						try
						{
							process.Kill();
							killed.Add(string.Format(Strings.dkd(-281364968), process.ProcessName, record.Pid));
							LogWriter.WriteLog(string.Format(Strings.dkd(-281364981), record.Pid));
						}
						catch (Exception killError)
						{
							LogWriter.WriteLog(string.Format(Strings.dkd(-281366084), record.Pid, killError.Message));
						}
						// The record is deleted whether or not Kill succeeded.
						TryDelete(array[i]);
					}
				}
			}
			if (killed.Count > 0)
			{
				LogWriter.WriteLog(string.Format(Strings.dkd(-281366258), killed.Count, string.Join(Strings.dkd(-281341371), killed)));
			}
			else
			{
				LogWriter.WriteLog(Strings.dkd(-281366343));
			}
		}
		catch (Exception error)
		{
			LogWriter.WriteLog(Strings.dkd(-281366458) + error.Message);
		}
	}

	public static void RegisterCurrent()
	{
		try
		{
			EnsureDirectory();
			Process current = Process.GetCurrentProcess();
			string processStart = null;
			try
			{
				// This stays null if the start time cannot be read, and IsPidReused then treats
				// the record as not reused.
				processStart = current.StartTime.ToString(Strings.dkd(-281344892));
			}
			catch
			{
			}
			ProcessRecord record = new ProcessRecord
			{
				Pid = current.Id,
				ProcessName = current.ProcessName,
				StartTime = DateTime.Now.ToString(Strings.dkd(-281344892)),
				ProcessStartTime = processStart
			};
			File.WriteAllText(GetRecordPath(current.Id), JsonConvert.SerializeObject(record, Formatting.Indented));
			// These handlers remove the record on a normal exit and after an unhandled exception.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
		}
		catch (Exception)
		{
		}
	}

	public static void UnregisterCurrent()
	{
		try
		{
			TryDelete(GetRecordPath(Process.GetCurrentProcess().Id));
		}
		catch (Exception)
		{
		}
	}

	private static bool IsPidReused(Process process, ProcessRecord record)
	{
		// With no recorded start time, reuse cannot be shown, so the ID is taken to belong to the
		// original process. Parse or access failures also return false.
		if (string.IsNullOrEmpty(record.ProcessStartTime))
		{
			return false;
		}
		try
		{
			DateTime recordedStart = DateTime.Parse(record.ProcessStartTime);
			TimeSpan difference = process.StartTime - recordedStart;
			// This allows five seconds of tolerance. A 3 s gap between the recorded and actual
			// start times counts as the same process, while a 9 s gap counts as reused.
			return Math.Abs(difference.TotalSeconds) > 5.0;
		}
		catch
		{
			return false;
		}
	}

	private static bool IsStaleInstance(Process process, string expectedName)
	{
		try
		{
			// A process that matches neither the name list nor the path list is never treated as
			// stale.
			if (!IsHostProcessName(process.ProcessName.ToLowerInvariant()) && !IsHostProcessPath(process))
			{
				return false;
			}
			if (process.HasExited)
			{
				return false;
			}
			try
			{
				// Processes younger than two minutes are spared. If the start time cannot be read,
				// this check is skipped rather than making the process count as not stale.
				if ((DateTime.Now - process.StartTime).TotalSeconds < 120.0)
				{
					return false;
				}
			}
			catch
			{
			}
			// ApplicationState has the final say on whether the process is still in use. Any
			// exception in these checks means the process is not stale.
			if (IsActiveInstance(process.Id))
			{
				return false;
			}
			return true;
		}
		catch
		{
			return false;
		}
	}

	private static bool IsHostProcessName(string name)
	{
		if (name == Strings.dkd(-281305183) || name == Strings.dkd(-281365505) || name == Strings.dkd(-281305195) || name == Strings.dkd(-281344684) || name == Strings.dkd(-281365532))
		{
			return true;
		}
		// Substring matches widen the exact list, so longer names that contain the first value
		// also qualify.
		if (name.Contains(Strings.dkd(-281305183)) || name.Contains(Strings.dkd(-281365526)))
		{
			return true;
		}
		return false;
	}

	private static bool IsHostProcessPath(Process process)
	{
		try
		{
			// Reading MainModule can throw, for example when access is denied. Such processes
			// count as not matching.
			string fileName = process.MainModule?.FileName;
			if (string.IsNullOrEmpty(fileName))
			{
				return false;
			}
			string lowerPath = fileName.ToLowerInvariant();
			return lowerPath.Contains(Strings.dkd(-281365544)) || lowerPath.Contains(Strings.dkd(-281365558)) || lowerPath.Contains(Strings.dkd(-281365573)) || lowerPath.Contains(Strings.dkd(-281365610)) || lowerPath.Contains(Strings.dkd(-281365607)) || lowerPath.Contains(Strings.dkd(-281365624));
		}
		catch
		{
			return false;
		}
	}

	private static string GetRecordPath(int processId)
	{
		// One file per process ID, so registering again under the same ID overwrites the earlier
		// record.
		return Path.Combine(recordDirectory, Strings.dkd(-281365638) + processId + Strings.dkd(-281306462));
	}

	private static void EnsureDirectory()
	{
		if (!Directory.Exists(recordDirectory))
		{
			Directory.CreateDirectory(recordDirectory);
		}
	}

	/// <summary>
	/// All errors are swallowed. A record that cannot be deleted is simply met again on the next
	/// cleanup.
	/// </summary>
	private static void TryDelete(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch
		{
		}
	}

	private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		UnregisterCurrent();
	}

	private static void OnProcessExit(object sender, EventArgs e)
	{
		UnregisterCurrent();
	}
}
