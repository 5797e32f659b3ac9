using System;
using System.IO;

namespace quarerix
{
    /// <summary>Decides what Connect.ApplyToHostProcesses does with one helper process.</summary>
    internal static class ProcessMatcher
    {
        /// <summary>
        /// Only a live helper whose executable sits beside this add-in (or whose path can't be
        /// read) counts. With option 0 or less it is only counted; otherwise it is killed and
        /// counts once it exits within option milliseconds.
        /// </summary>
        internal static bool HandleHelperProcess(int processId, string path, int option, Func<bool> hasExited, Action kill, Func<int, bool> waitForExit)
        {
            if (processId <= 0 || hasExited())
            {
                return false;
            }
            string addInFolder = Path.GetDirectoryName(typeof(ProcessMatcher).Assembly.Location);
            if (path != null && !string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), addInFolder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (option <= 0)
            {
                return true;
            }
            kill();
            return waitForExit(option);
        }
    }
}
