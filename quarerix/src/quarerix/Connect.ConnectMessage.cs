/*
 * Handles a connect request from a workspace. It validates the request, reads the host
 * configuration, finds the open VBA project whose file matches the configured host file, resolves
 * a local repository path, and records the connection. Each failed check sends a failure response
 * through ForwardMessage and returns at once, so shared state changes only after every check
 * passes. On success it updates the bridge, the stored project fields and the host's active
 * project, then sends the success response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace quarerix
{
    public partial class Connect : Extensibility.IDTExtensibility2
    {
        /// <summary>
        /// 将请求中的工作区与宿主中已打开的 VBA 项目绑定，并回传连接结果
        /// </summary>
        /// <param name="request">包含项目标识与工作区路径的连接请求</param>
        private void ConnectProject(SyncMessage request)
        {
            string workspacePath = request.WorkspacePath;
            string projectId = request.ProjectId;
            // The current vbe is captured once, so both project scans below walk the same
            // instance.
            object requestVbe = vbe;

            // Both values are required. projectId is still echoed back in the failure response
            // even when it is null or empty.
            if (string.IsNullOrEmpty(workspacePath) || string.IsNullOrEmpty(projectId))
            {
                ForwardMessage(ConnectRequest.CreateResponse(projectId, false, "关卡1：报表数据签名指令与目标码文件路径映射集合地址信标配置为空数据对象。"));
                return;
            }

            VbaProject config = WebSocketBridge.ReadHostConfig(workspacePath);
            if (config == null)
            {
                ForwardMessage(ConnectRequest.CreateResponse(projectId, false, "关卡2：外部提交的逻辑签名解析判定失败。"));
                return;
            }

            // The host path is normalized once, so every comparison below uses the same trimmed
            // form.
            string hostPath = PathResolver.TrimAfterKnownExtension(config.HostFile);
            dynamic matchedProject = null;

            if (moduleManager != null)
            {
                matchedProject = moduleManager.FindProjectByPath(hostPath);
            }

            // 按文件路径在宿主已打开的项目中查找
            if (matchedProject == null)
            {
                try
                {
                    dynamic eVBE = requestVbe;
                    // Per-project exceptions are swallowed so one unreadable project does not stop
                    // the scan. The outer catch covers a failed VBProjects enumeration.
                    foreach (dynamic p in eVBE.VBProjects)
                    {
                        try
                        {
                            string fName = moduleManager?.GetProjectFilePath(p) ?? PathResolver.ResolveFilePath(p);
                            string normalized = PathResolver.TrimAfterKnownExtension(fName);
                            if (!string.IsNullOrEmpty(normalized))
                            {
                                // A project matches on the same normalized path ignoring case, or
                                // on a file-name match as judged by AreSameFileName.
                                if (string.Equals(normalized, hostPath, StringComparison.OrdinalIgnoreCase) ||
                                    PathResolver.AreSameFileName(fName, hostPath))
                                {
                                    matchedProject = p;
                                    break;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }

            if (matchedProject == null)
            {
                // This collects the names of the open projects for the error text. For example,
                // projects A and B give "A, B" once TrimEnd strips the trailing separator.
                var projectsList = new StringBuilder();
                try
                {
                    dynamic eVBE = requestVbe;
                    foreach (dynamic p in eVBE.VBProjects)
                    {
                        try
                        {
                            string bName = GetProjectName(p);
                            if (!string.IsNullOrEmpty(bName))
                            {
                                projectsList.Append(bName);
                                projectsList.Append(", ");
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }

                string errorSummary = "未能在宿主实例化环境中定位物理绝对路径节点：" + Path.GetFileName(hostPath) +
                    "。当前已实例化处于开放态的有效关联模块集合：" + projectsList.ToString().TrimEnd(',', ' ');
                ForwardMessage(ConnectRequest.CreateResponse(projectId, false, errorSummary));
                return;
            }

            string resolvedLocalRepo = null;
            try
            {
                // The manager's resolver is tried first. The PathResolver version runs only when
                // that yields null or empty, which includes the case where it throws.
                resolvedLocalRepo = moduleManager?.ResolveGitRepoPath(matchedProject);
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(resolvedLocalRepo))
            {
                try
                {
                    resolvedLocalRepo = PathResolver.ResolveGitRepoPath(matchedProject);
                }
                catch
                {
                }
            }

            // 校验请求的项目标识是否属于该宿主文件
            var fields = new MessageFields();
            // Case-insensitive keys make the projectId lookup below ignore case.
            fields.Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            TryAddPathEntry("hostFile", config.HostFile, ref fields);
            TryAddPathEntry("hostPath", hostPath, ref fields);
            TryAddPathEntry("projectPath", resolvedLocalRepo, ref fields);
            // The connection is refused unless projectId is one of the keys that TryAddPathEntry
            // placed in fields.Values.
            if (!fields.Values.ContainsKey(projectId))
            {
                ForwardMessage(ConnectRequest.CreateResponse(projectId, false, "项目标识与宿主文件不匹配，拒绝连接。"));
                return;
            }

            if (Bridge != null)
            {
                Bridge.SetProjectInfo(workspacePath, hostPath);
                // Monitoring is started only when the bridge reports it is not already running, so
                // a repeated connect does not start it again.
                if (!Bridge.IsRunning())
                {
                    Bridge.StartMonitoring();
                }
            }

            SavedResult = matchedProject;
            HostProjectPath = projectId;
            // The resolved repository path is preferred, and hostPath is the fallback when none
            // was found.
            projectPath = !string.IsNullOrEmpty(resolvedLocalRepo) ? resolvedLocalRepo : hostPath;

            var message = new StringBuilder("项目已连接");
            message.Append("，MCP 端口: " + GetMcpPortText());

            // The host is told about the active project only after initialization. Before
            // initialization, the status update below goes through HostConnection instead.
            if (isInitialized && Host != null)
            {
                Host.SetActiveProject(projectPath, projectId, IsOverlayPinEnabled(), Bridge?.GetResolvedPath());
            }

            ForwardMessage(ConnectRequest.CreateResponse(projectId, true, message.ToString()));

            if (!isInitialized && HostConnection != null)
            {
                HostConnection.SendStatusUpdate(projectId, ConnectionStatus.Connected, null);
            }
        }
    }
}
