/*
 * Locates VBA projects in the editor through late-bound COM calls: it probes whether the first
 * project can be read, builds an export path from a project's file path, and looks up a project by
 * key. The lookup reuses a cached project object only after confirming it still answers. Otherwise
 * it takes a file path from the host connection or the bridge and resolves the project through the
 * module manager, which is created on first use. The retry wrapper asks for the active project
 * repeatedly, pumping window messages and sleeping between attempts, with more and longer waits
 * under a WPS host.
 */
using System;
using System.Threading;
using Extensibility;
using Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// 检查VBE中的VBA工程是否可以访问
        /// </summary>
        private bool TryExportModules()
        {
            try
            {
                if (vbe == null) return false;
                // Every step of this late-bound chain can throw on COM failure, and the outer
                // catch turns any such failure into false.
                dynamic vbeObject = vbe;
                dynamic vbProjects = vbeObject.VBProjects;
                if (vbProjects == null || vbProjects.Count == 0) return false;

                dynamic firstProject = null;
                try
                {
                    // The VBProjects collection is 1-based. A throwing Item call is swallowed, so
                    // an unreachable project leaves firstProject null and yields false.
                    firstProject = vbProjects.Item(1);
                }
                catch
                {
                }
                if (firstProject == null) return false;

                // Reading Name is the real accessibility probe: if it throws, the outer catch
                // returns false. The value itself is never used.
                string projectName = firstProject.Name;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取VBA项目的导出路径
        /// </summary>
        /// <param name="project">VBA项目</param>
        /// <returns>导出路径，如果失败则返回null</returns>
        public static string GetExportPath(VBProject project)
        {
            // 尝试从当前Connect实例获取路径
            string currentFilePath = null;
            // GetInstance may return null, so the conditional access lets this static method run
            // with no live instance, leaving PathResolver as the only source.
            if (GetInstance()?.moduleManager != null)
            {
                currentFilePath = GetInstance().moduleManager.GetProjectFilePath(project);
            }

            // 尝试从project直接获取路径（作为备选方案）
            if (string.IsNullOrEmpty(currentFilePath))
            {
                currentFilePath = PathResolver.ResolveFilePath(project);
            }

            if (string.IsNullOrEmpty(currentFilePath))
            {
                return null; // 无法获取当前文件路径
            }

            // 返回导出路径
            return PathResolver.GetExportPath(currentFilePath);
        }

        /// <summary>
        /// 按项目标识查找VBA项目，优先使用已缓存的项目
        /// </summary>
        /// <param name="projectKey">项目标识</param>
        /// <param name="filePath">输出参数：项目路径</param>
        /// <returns>找到的VBA项目对象，如果获取失败则返回null</returns>
        private object FindProject(string projectKey, out string filePath)
        {
            filePath = null;

            // 确保VbaModuleManager已初始化
            if (moduleManager == null)
            {
                moduleManager = new VbaModuleManager(vbe);
            }

            // 若有缓存的项目且与请求的标识匹配，优先使用
            if (SavedResult != null && !string.IsNullOrEmpty(HostProjectPath) &&
                (string.IsNullOrEmpty(projectKey) || string.Equals(projectKey, HostProjectPath, StringComparison.OrdinalIgnoreCase)))
            {
                // The cache is reached only when a host path is recorded and the key is empty or
                // equal to it ignoring case, so "Book1.xlsm" matches "BOOK1.XLSM".
                try
                {
                    dynamic cachedProject = SavedResult;
                    // Touching Name detects a stale COM object. On failure all three cached fields
                    // are cleared together so that no later call reuses them.
                    var testName = cachedProject.Name;
                    // The path comes from projectPath, not HostProjectPath, and may still be null
                    // here.
                    filePath = projectPath;
                    return SavedResult;
                }
                catch (Exception)
                {
                    // 清除无效的缓存项目
                    SavedResult = null;
                    HostProjectPath = null;
                    projectPath = null;
                }
            }

            // 通过宿主连接获取项目路径
            if (!string.IsNullOrEmpty(projectKey) && HostConnection != null)
            {
                // The host connection is asked only when a non-empty key was given.
                filePath = HostConnection.GetClientName(projectKey);
            }

            // 回退：通过桥接对象获取项目路径
            if (string.IsNullOrEmpty(filePath) && Bridge != null)
            {
                string bridgeKey = Bridge.GetProjectKey();
                if (!string.IsNullOrEmpty(bridgeKey))
                {
                    // The bridge path is taken only when no key was requested or when the key
                    // matches the bridge's own key, so a specific key never receives another
                    // project's path.
                    if (string.IsNullOrEmpty(projectKey) || string.Equals(projectKey, bridgeKey, StringComparison.OrdinalIgnoreCase))
                    {
                        filePath = Bridge.GetProjectPath();
                    }
                }
            }

            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            // The module manager may find no project for the path, so null is still possible here.
            return moduleManager.FindProjectByPath(filePath);
        }

        /// <summary>
        /// 按桥接对象当前的项目标识查找VBA项目
        /// </summary>
        private object FindActiveProject(out string filePath)
        {
            string projectKey = Bridge?.GetProjectKey();
            // With no bridge the key is null. The host connection and bridge steps are then
            // skipped, and only a valid cache can produce a project.
            return FindProject(projectKey, out filePath);
        }

        /// <summary>
        /// 获取当前活跃的VBA项目（失败时重试）
        /// </summary>
        /// <param name="filePath">输出参数：当前项目路径</param>
        /// <returns>当前活跃的VBA项目对象，如果获取失败则返回null</returns>
        private object FindProjectWithRetry(out string filePath)
        {
            filePath = null;

            // 确保VbaModuleManager已初始化
            if (moduleManager == null)
            {
                moduleManager = new VbaModuleManager(vbe);
            }

            // Under WPS this gives six attempts with five 150 ms pauses, about 750 ms of sleep;
            // otherwise two attempts with a single 50 ms pause.
            int maxAttempts = PlatformInfo.IsWpsHost() ? 6 : 2;
            int attemptDelay = PlatformInfo.IsWpsHost() ? 150 : 50;

            string lastProjectPath = null; // 在循环外声明，以便在失败消息中使用
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                string essentialPath;
                string displayName;
                // Only essentialPath becomes the returned path; displayName is used just for
                // logging.
                object currentProject = ResolveActiveProject(out essentialPath, out displayName);

                if (currentProject != null)
                {
                    filePath = essentialPath;
                    if (attempt > 1)
                    {
                        LogWriter.WriteLog($"第{attempt}次尝试成功获取VBA项目: {filePath ?? "未知项目"}");
                    }
                    return currentProject;
                }

                lastProjectPath = displayName;
                if (attempt < maxAttempts)
                {
                    LogWriter.WriteLog($"第{attempt}次获取VBA项目失败，{attemptDelay}ms后重试: {displayName ?? "未知"}");
                    try
                    {
                        // Lets queued window messages run on this thread before the pause. Any
                        // exception is ignored so the retry still proceeds.
                        System.Windows.Forms.Application.DoEvents(); // 处理待处理的GUI消息
                    }
                    catch { }
                    Thread.Sleep(attemptDelay);
                }
            }

            // Reports the display name from the final failed attempt.
            LogWriter.WriteLog("多次尝试获取VBA项目均失败: " + (lastProjectPath ?? "未知"));
            return null;
        }
    }
}
