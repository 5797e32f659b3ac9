/*
 * Builds a case-insensitive map from each VBA component's SafeName to its Name for one project.
 * The project is first looked up by identifier through DynamicCallSiteCache. Failing that, the
 * host's main window handle leads to an application whose VBProjects are compared by normalized
 * file path. As a last resort, FindMatchingItem matches on vbExtComp. Every failure is swallowed,
 * so callers get an empty or partial map rather than an exception.
 */
using System;
using System.Collections.Generic;

namespace quarerix
{
    public partial class VbaModuleManager
    {

        private Dictionary<string, string> BuildNameMap(object vbExtComp, string projectId)
        {
            // Keys compare ignoring case, so a lookup by SafeName matches whatever its letter
            // case.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // A blank identifier returns the empty map before any COM object is touched.
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    return result;
                }
                dynamic targetProj = null;
                try
                {
                    var projInfo = DynamicCallSiteCache.FindInCurrentProcess(projectId);
                    targetProj = projInfo != null ? projInfo.Source : null;
                }
                catch { }

                if (targetProj == null)
                {
                    try
                    {
                        dynamic host = hostObject;
                        // The host's main window handle resolves the running application when the
                        // cache has no project for this identifier.
                        var appInfo = DynamicCallSiteCache.FromHandle(new IntPtr(host.MainWindow.HWnd));
                        dynamic app = appInfo != null ? appInfo.Application : null;
                        if (app != null)
                        {
                            // Both sides of the comparison are normalized so that paths are
                            // compared in the same form.
                            string normalizedId = PathResolver.NormalizePath(projectId);
                            try
                            {
                                foreach (dynamic proj in app.VBProjects)
                                {
                                    try
                                    {
                                        string id = PathResolver.NormalizePath(PathResolver.ResolveFilePath(proj));
                                        // A project whose path resolves to empty never matches,
                                        // even if the normalized identifier is also empty.
                                        if (!string.IsNullOrEmpty(id) && id == normalizedId)
                                        {
                                            targetProj = proj;
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }

                            // 如果按标识查找失败，退回到通过 vbExtComp 查找项目
                            if (targetProj == null && vbExtComp != null)
                            {
                                targetProj = FindMatchingItem(app, vbExtComp);
                            }
                        }
                    }
                    catch { }

                    if (targetProj == null)
                        return result;
                }

                foreach (dynamic comp in targetProj.VBComponents)
                {
                    try
                    {
                        // A repeated SafeName overwrites the earlier entry, so the last component
                        // wins. A component whose properties throw is left out.
                        string safeName = comp.SafeName;
                        string moduleName = comp.Name;
                        result[safeName] = moduleName;
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }


    }
}
