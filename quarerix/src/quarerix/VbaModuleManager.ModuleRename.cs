/*
 * Renames VBA project components and checks whether a named component exists, working on the
 * project through late-bound dynamic calls. RenameModule checks the project for null, validates
 * the new name, rejects a name that ModuleExists already finds, and then renames the first
 * component whose name matches. Message text comes from DynamicDataFunctions keys, and exceptions
 * inside the try block come back as the result's Error text. The overloads without a project
 * argument call GetActiveProject on each call.
 */
using System;
using Microsoft.Vbe.Interop;
using IVbProject = Microsoft.Vbe.Interop.VBProject;

namespace quarerix
{
    /// <summary>
    /// VBA模块管理器
    /// 负责模块的重命名、查找、存在性检查等操作
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 重命名VBA模块
        /// </summary>
        /// <param name="vbProject">VBA项目对象</param>
        /// <param name="oldName">原模块名</param>
        /// <param name="newName">新模块名</param>
        /// <returns>操作结果</returns>
        public VbaOperationResult RenameModule(dynamic vbProject, string oldName, string newName)
        {
            // Success is assigned on every return path below, so the result never goes back with
            // an unset outcome.
            var result = new VbaOperationResult
            {
                ModuleName = newName,
                Error = oldName
            };

            // The active-project overload ends up here when GetActiveProject returns null.
            if (vbProject == null)
            {
                result.Success = false;
                result.Error = DynamicDataFunctions.GetCode("VBA_PROJECT_ACCESS_FAILED");
                return result;
            }

            // 验证新模块名是否有效
            var validationResult = ValidateModuleName(newName);
            if (!validationResult.IsValid)
            {
                result.Success = false;
                result.Error = DynamicDataFunctions.GetCode("INVALID_MODULE_NAME_PREFIX") + validationResult.ErrorMessage +
                              DynamicDataFunctions.GetCode("SUGGESTED_NAME_PREFIX") + validationResult.SuggestedName;
                // The suggested name also goes into Message, so a caller can read it without
                // parsing the combined Error string.
                result.Message = validationResult.SuggestedName;
                return result;
            }

            try
            {
                // 重复名称检查
                if (ModuleExists(vbProject, newName))
                {
                    result.Success = false;
                    result.Error = DynamicDataFunctions.GetCode("TARGET_MODULE_ALREADY_EXISTS");
                    return result;
                }

                foreach (var module in vbProject.VBComponents)
                {
                    // The names are compared with exact string equality. Only the first match is
                    // renamed, because the method returns inside the loop.
                    if (module.Name == oldName)
                    {
                        module.Name = newName;
                        result.Success = true;
                        result.Message = DynamicDataFunctions.GetCode("RENAME_SUCCESS_FORMAT") + oldName + DynamicDataFunctions.GetCode("TO_SEPARATOR") + newName;
                        return result;
                    }
                }

                // This is reached when the loop finds no component named oldName, and also when
                // the project has no components.
                result.Success = false;
                result.Error = DynamicDataFunctions.GetCode("TARGET_MODULE_NOT_FOUND");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 重命名活动VBA项目中的模块
        /// </summary>
        /// <param name="oldName">原模块名</param>
        /// <param name="newName">新模块名</param>
        /// <returns>操作结果</returns>
        public VbaOperationResult RenameModule(string oldName, string newName)
        {
            return RenameModule(GetActiveProject(), oldName, newName);
        }

        /// <summary>
        /// 检查模块是否存在
        /// </summary>
        /// <param name="vbProject">VBA项目对象</param>
        /// <param name="moduleName">模块名</param>
        /// <returns>是否存在</returns>
        public bool ModuleExists(dynamic vbProject, string moduleName)
        {
            // A false result cannot tell a missing module apart from a null or inaccessible
            // project.
            if (vbProject == null) return false;
            
            try
            {
                foreach (var module in vbProject.VBComponents)
                {
                    if (module.Name == moduleName)
                        return true;
                }
            }
            catch
            {
                // 访问失败说明项目不可访问
            }
            
            return false;
        }

        /// <summary>
        /// 检查模块是否存在（用于活动项目）
        /// </summary>
        /// <param name="moduleName">模块名</param>
        /// <returns>是否存在</returns>
        public bool ModuleExists(string moduleName)
        {
            return ModuleExists(GetActiveProject(), moduleName);
        }

        /// <summary>
        /// 导出项目到指定目录
        /// </summary>
        /// <param name="vbProject">VBA项目对象</param>
        /// <param name="exportPath">导出路径</param>
        /// <returns>导出是否成功</returns>
        public bool ExportProject(dynamic vbProject, string exportPath = null)
        {
            string exportError = null;
            // The error text from the out overload is discarded, so callers of this overload only
            // learn whether the export succeeded.
            return ExportProject(vbProject, out exportError, exportPath);
        }
    }
}
