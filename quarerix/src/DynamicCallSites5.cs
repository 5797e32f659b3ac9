/*
 * Looks up a context state for a project file path through late-bound dynamic calls on host
 * application objects. It first asks the current host via FindOwnApplication. If that finds
 * nothing or throws, it walks the hosts from EnumerateRunningObjects in order, scans each one's
 * VBProjects for a matching file name, and builds the state from the first match. Exceptions are
 * swallowed at each step so the search continues.
 */
using System;

internal sealed partial class DynamicCallSites5
{
    /// <summary>
    /// 依据工程文件路径定位其所在宿主实例，返回对应的上下文；定位不到返回 null
    /// </summary>
    internal static ContextState FindWindow(string path)
    {
        // A blank or whitespace path returns null before any host is contacted.
        if (string.IsNullOrWhiteSpace(path)) return null;

        // 0) 优先：由当前宿主解析目标工程
        try
        {
            dynamic application = FindOwnApplication();
            if (application != null)
            {
                string projectName = null;
                dynamic project = DynamicCallSites5.eal(application, path, out projectName);
                if (project != null)
                {
                    dynamic state = DynamicCallSites5.CreateContextState(application, project, projectName, Strings.dkd(-281459030));
                    // A null state falls through to the fallback scan rather than ending the
                    // search.
                    if (state != null) return state;
                }
            }
        }
        catch
        {
        }

        // 1) 回退：遍历各宿主实例的工程，按文件路径比对
        foreach (Tuple<dynamic, string> host in EnumerateRunningObjects())
        {
            try
            {
                dynamic application = host.Item1;
                dynamic project = null;
                string projectName = null;
                IntPtr hwnd = IntPtr.Zero;
                try
                {
                    uint processId;
                    hwnd = new IntPtr((int)application.Hwnd);
                    GetWindowThreadProcessId(hwnd, out processId);
                }
                catch
                {
                }

                foreach (dynamic item in application.VBProjects)
                {
                    try
                    {
                        string fileName = null;
                        try
                        {
                            // Reading FileName may throw, and a non-string value becomes null
                            // through the as cast, so such projects are skipped.
                            fileName = item.FileName as string;
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(fileName)) continue;
                        // A full path match or a bare file name match is enough, so a project with
                        // the same name in another folder can match. The first hit ends the scan.
                        if (PathResolver.ArePathsEquivalent(fileName, path) || PathResolver.AreSameFileName(fileName, path))
                        {
                            project = item;
                            try
                            {
                                projectName = item.Name as string;
                            }
                            catch
                            {
                            }
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // Without a match, the loop moves on to the next host.
                if (project != null)
                {
                    return DynamicCallSites5.CreateContextState(application, project, projectName, host.Item2);
                }
            }
            catch
            {
            }
        }
        return null;
    }
}
