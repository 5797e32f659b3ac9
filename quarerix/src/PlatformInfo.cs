using System;
using System.Diagnostics;

/// <summary>
/// Which kind of host application loaded the add-in, from the host process's name and command line.
/// The answers are read once and kept until Dispose (called on unload).
/// </summary>
internal static class PlatformInfo
{
    private static readonly object syncRoot = new object();
    private static string processName;
    private static string commandLine;

    private static string ProcessName
    {
        get
        {
            lock (syncRoot)
            {
                if (processName == null)
                {
                    using (Process current = Process.GetCurrentProcess())
                    {
                        processName = current.ProcessName.ToLowerInvariant();
                    }
                    commandLine = Environment.CommandLine ?? string.Empty;
                }
                return processName;
            }
        }
    }

    /// <summary>
    /// A WPS Office host (spreadsheet, writer or presentation process).
    /// </summary>
    internal static bool IsWpsHost()
    {
        string name = ProcessName;
        return name == "et" || name == "wps" || name == "wpp" || name == "wpsoffice";
    }

    /// <summary>
    /// A CAD program hosting VBA (AutoCAD, ZWCAD, GstarCAD, BricsCAD).
    /// </summary>
    internal static bool IsCadHost()
    {
        string name = ProcessName;
        return name == "acad" || name == "zwcad" || name == "gcad" || name == "bricscad";
    }

    /// <summary>
    /// 1 when the host was started for automation (by another program, /automation or -embedding
    /// on its command line), else 0; the host-process guard only watches a host the user started.
    /// </summary>
    internal static int GetAutomationFlag()
    {
        string line = ProcessName != null ? commandLine : string.Empty;
        return line.IndexOf("/automation", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("-embedding", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
    }

    /// <summary>
    /// Hosts that release files slowly: WPS, or a machine with at most two processors. File copies
    /// and waits use longer delays there.
    /// </summary>
    internal static bool IsSlowEnvironment()
    {
        return IsWpsHost() || Environment.ProcessorCount <= 2;
    }

    internal static void Dispose()
    {
        lock (syncRoot)
        {
            processName = null;
            commandLine = null;
        }
    }
}
