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
                // ActiveVBProject is the one project the editor has selected.
                return hostObject == null ? null : ((dynamic)hostObject).ActiveVBProject;
            }
            catch (Exception)
            {
                // Any failure of the late-bound COM access counts as no project.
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
            // No file path means no export folder.
            if (string.IsNullOrEmpty(projectPath)) return null;

            return PathResolver.GetExportPath(projectPath);
        }
    }
}
