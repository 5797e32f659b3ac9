/*
 * Describes the process that hosts this code as one text: an application name, the main module's
 * file and product versions, the process bitness and the module path. A note from GetVersionNote
 * is appended when it applies. If any step throws, the method returns a text naming the exception
 * type and message instead of propagating the exception.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

internal static class HostDiagnostics
{
    internal static string GetHostInfo()
    {
        try
        {
            using (Process process = Process.GetCurrentProcess())
            {
                System.Diagnostics.FileVersionInfo moduleVersionInfo = process.MainModule.FileVersionInfo;
                string lowerInvariant = process.ProcessName.ToLowerInvariant();
                // The lowercased process name is compared with four fixed names. A match sends the
                // name choice through the file-major-version switch below instead of using
                // ProductName.
                bool isOfficeHost = lowerInvariant == Strings.dkd(-281305183) || lowerInvariant == Strings.dkd(-281305195) || lowerInvariant == Strings.dkd(-281305209) || lowerInvariant == Strings.dkd(-281305226);
                // For a matched process, a major version of 14, 15 or 16 picks one of three fixed
                // names, and any other major picks a fallback name. For example, major 15 gives
                // the second name. An unmatched process reports its ProductName.
                string applicationName = isOfficeHost ? moduleVersionInfo.FileMajorPart == 14 ? Strings.dkd(-281305377) : moduleVersionInfo.FileMajorPart == 15 ? Strings.dkd(-281305349) : moduleVersionInfo.FileMajorPart == 16 ? Strings.dkd(-281305264) : Strings.dkd(-281305223) : moduleVersionInfo.ProductName;
                return Strings.dkd(-281305421) + applicationName + Strings.dkd(-281305440) + moduleVersionInfo.FileVersion + Strings.dkd(-281305447) + moduleVersionInfo.ProductVersion + Strings.dkd(-281305474) + (Environment.Is64BitProcess ? Strings.dkd(-281305890) : Strings.dkd(-281305875)) + Strings.dkd(-281305493) + process.MainModule.FileName + GetVersionNote(isOfficeHost, moduleVersionInfo.FileMajorPart, Environment.Is64BitProcess);
            }
        }
        catch (Exception ex)
        {
            // Reading MainModule or its version info can fail, and such a failure becomes this
            // text instead of an exception for the caller.
            return Strings.dkd(-281305532) + ex.GetType().Name + Strings.dkd(-281305539) + ex.Message;
        }
    }

    /// <summary>
    /// Returns an empty string unless all three conditions hold: matched host, major version 14 and
    /// a 64-bit process. Appending the result therefore adds nothing in every other case.
    /// </summary>
    internal static string GetVersionNote(bool isOfficeHost, int majorVersion, bool is64Bit)
    {
        if (!((isOfficeHost && majorVersion == 14) && is64Bit))
        {
            return string.Empty;
        }
        return Strings.dkd(-281305566);
    }
}
