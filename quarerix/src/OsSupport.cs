/*
 * Decides once, in the static constructor, whether the OS is Windows NT 6.0 or later and, only in
 * that case, whether the current session is supported. Both public methods return these cached
 * flags. If the session check throws, the session counts as unsupported, and before 6.0 it stays
 * false.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

internal static class OsSupport
{
    private static readonly bool isVistaOrLater;

    private static readonly bool isSessionSupported;

    static OsSupport()
    {
        System.OperatingSystem os = Environment.OSVersion;
        isVistaOrLater = os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 0);
        if (IsVistaOrLater())
        {
            try
            {
                isSessionSupported = EvaluateSessionSupport(os);
            }
            catch
            {
                isSessionSupported = false;
            }
        }
    }

    public static bool IsVistaOrLater()
    {
        return isVistaOrLater;
    }

    public static bool IsSessionSupported()
    {
        return isSessionSupported;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool EvaluateSessionSupport(OperatingSystem os)
    {
        // Only a process in session 0 on a version below 6.2.9200 is unsupported. For example, 6.1
        // in session 1 returns true, and 6.1 in session 0 returns false.
        if (os.Platform == PlatformID.Win32NT && os.Version < new Version(6, 2, 9200) && Process.GetCurrentProcess().SessionId == 0)
        {
            return false;
        }
        return true;
    }
}
