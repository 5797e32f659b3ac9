/*
 * Finds the host's single VBA project and maps a project to its export folder, returning null
 * rather than throwing when nothing fits.
 */
using System;

namespace quarerix
{
    /// <summary>
    /// VBA 模块管理器 - 负责所有与 VBE 对象模型交互的核心功能
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>获取当前活动的 VBA 项目</summary>
        public dynamic GetActiveProject()
        {
            try
            {
                var activeProject = ((dynamic)hostObject)?.VBProjects;
                if (activeProject == null || activeProject.Count == 0)
                    return null;
                // Exactly one project is required; two or more give null, as none does.
                return activeProject.Count == 1
                    ? activeProject.Item(1)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取指定 VBA 项目的导出文件夹路径
        /// </summary>
        public string GetExportPath(dynamic project)
        {
            if (project == null) return null;

            var projectPath = GetProjectFilePath(project);
            // Without a file path there is no base for an export folder.
            if (string.IsNullOrEmpty(projectPath)) return null;

            return PathResolver.GetExportPath(projectPath);
        }
    }
}
