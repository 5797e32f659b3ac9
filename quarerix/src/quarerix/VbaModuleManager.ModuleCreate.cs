/*
 * Creates VBA modules and writes their code through late-bound dynamic calls on a VBProject.
 * SetModuleCode finds a component by name and passes it to ReplaceComponentCode. Any failure
 * becomes false. CreateModule checks the name with ValidateModuleName and then ModuleExists. It
 * adds a component of the type from ToModuleCode, renames it, optionally calls AddComponentCode,
 * and reports the outcome in a VbaOperationResult. The overloads without a project pass
 * GetActiveProject() to these methods.
 */
using System;

namespace quarerix
{
    /// <summary>
    /// VBA模块管理器
    /// 功能：创建标准模块、类模块；设置模块代码
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 根据项目对象设置模块代码
        /// </summary>
        /// <param name="vbProject">VBProject对象</param>
        /// <param name="moduleName">模块名称</param>
        /// <param name="code">VBA代码</param>
        /// <returns>是否成功</returns>
        public bool SetModuleCode(dynamic vbProject, string moduleName, string code)
        {
            if (vbProject == null)
            {
                return false;
            }
            
            try
            {
                // The scan is linear and the first component whose Name equals moduleName is used,
                // so a later duplicate is never reached.
                foreach (dynamic vbComponent in vbProject.VBComponents)
                {
                    if (vbComponent.Name == moduleName)
                    {
                        return ReplaceComponentCode(vbComponent, code);
                    }
                }
                // No component matched, so nothing is written and no module is created.
                return false;
            }
            catch (Exception)
            {
                // Every exception, including one from ReplaceComponentCode, collapses to false, so
                // callers cannot tell failure kinds apart.
                return false;
            }
        }

        /// <summary>
        /// 根据模块名称设置代码（使用活动文档）
        /// </summary>
        /// <param name="moduleName">模块名称</param>
        /// <param name="code">VBA代码</param>
        /// <returns>是否成功</returns>
        public bool SetModuleCode(string moduleName, string code)
        {
            // If GetActiveProject() returns null, the null check above turns it into false.
            return SetModuleCode(GetActiveProject(), moduleName, code);
        }

        /// <summary>
        /// 在指定VBProject中创建标准模块或类模块（通过 dynamic）
        /// </summary>
        /// <param name="vbProject">VBProject对象（dynamic）</param>
        /// <param name="moduleName">模块名称（不含扩展名）</param>
        /// <param name="moduleType">模块类型：StandardModule 或 ClassModule</param>
        /// <param name="code">模块代码（可选）</param>
        /// <returns>操作结果</returns>
        public VbaOperationResult CreateModule(
            dynamic vbProject,
            string moduleName,
            VbaModuleType moduleType,
            string code = null)
        {
            var result = new VbaOperationResult { ModuleName = moduleName };

            if (vbProject == null)
            {
                result.Success = false;
                result.Error = "无法访问VBA项目，请检查是否已打开文档且启用了VBA信任访问";
                return result;
            }

            // 校验模块名称
            var validation = ValidateModuleName(moduleName);
            // Validation runs before any COM access, so an invalid name never touches the project.
            if (!validation.IsValid)
            {
                result.Success = false;
                result.Error = $"模块名称无效：{validation.ErrorMessage}。建议名称：{validation.SuggestedName}";
                // Message holds only the suggested name, so a caller can reuse it directly without
                // parsing Error.
                result.Message = validation.SuggestedName;
                return result;
            }

            try
            {
                // The name is checked before Add, so a taken name returns before a component is
                // added.
                if (ModuleExists(vbProject, moduleName))
                {
                    result.Success = false;
                    result.Error = "模块名称已被占用（项目中已存在该名称的模块）";
                    return result;
                }

                int componentType = ToModuleCode(moduleType);
                dynamic newComponent = vbProject.VBComponents.Add(componentType);
                // Add does not take a name, so the new component is renamed as a separate step
                // after it is created.
                newComponent.Name = moduleName;

                // Null or empty code skips AddComponentCode and leaves the new module with the
                // content that Add gives it.
                if (!string.IsNullOrEmpty(code))
                {
                    AddComponentCode(newComponent, code);
                }

                result.Success = true;
                result.Message = $"已成功创建模块 '{moduleName}'";
            }
            catch (Exception ex)
            {
                result.Success = false;
                // The exception text becomes Error, and Message stays unset.
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 在当前文档的VBA项目中创建标准模块或类模块
        /// </summary>
        /// <param name="moduleName">模块名称（不含扩展名）</param>
        /// <param name="moduleType">模块类型：StandardModule 或 ClassModule</param>
        /// <param name="code">模块代码（可选）</param>
        /// <returns>操作结果</returns>
        public VbaOperationResult CreateModule(
            string moduleName,
            VbaModuleType moduleType,
            string code = null)
        {
            return CreateModule(GetActiveProject(), moduleName, moduleType, code);
        }
    }
}
