/*
 * Removes a VBA component from a project by name and reports the outcome in a VbaOperationResult
 * rather than throwing. The main overload scans VBComponents for a name match, then either passes
 * removal as a callback to ProjectBackup.CreateBackup with the workbook path, project name and
 * component type, or removes it directly. The short overload resolves the active project and syncs
 * the workspace.
 */
using System;
using System.Collections.Generic;
using Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        public VbaOperationResult DeleteModule(object vbProject, string moduleName, bool syncWorkspace = true)
        {
            VbaOperationResult result = new VbaOperationResult { ModuleName = moduleName };
            // A null project fails here, before any COM access.
            if (vbProject == null) { result.Success = false; result.Error = "请先设置 VBA 项目"; return result; }
            try
            {
                // 查找模块
                dynamic vbComponent = null;
                dynamic vbProjectDynamic = vbProject;
                dynamic vbComponents = vbProjectDynamic.VBComponents;
                foreach (dynamic component in vbComponents)
                {
                    dynamic tempComponent = component;
                    if (tempComponent.Name == moduleName)
                    {
                        vbComponent = tempComponent;
                        // The first component with a matching name wins.
                        break;
                    }
                }
                
                if (vbComponent != null)
                {
                    if (syncWorkspace)
                    {
                        string workbookPath = (string)GetWorkbookPath(vbProjectDynamic);
                        string projectName = (string)GetProjectName(vbProjectDynamic);
                        // Deletion happens only when CreateBackup invokes the lambda, and its
                        // returned text becomes the message.
                        result.Message = ProjectBackup.CreateBackup(workbookPath, projectName, moduleName, Convert.ToInt32(vbComponent.Type), new Action(() => vbProjectDynamic.VBComponents.Remove(vbComponent)));
                    }
                    else
                    {
                        // 不同步到工作区：执行实际删除操作
                        vbComponents.Remove(vbComponent);
                        result.Message = $"模块 '{moduleName}' 已从VBA编辑器中删除";
                    }
                    
                    // Success is true whenever a match was found and nothing threw.
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    result.Error = "未找到指定模块";
                }
            }
            catch (Exception ex)
            {
                // Any COM or backup exception becomes a failed result carrying its message.
                result.Success = false;
                result.Error = ex.Message;
            }
            return result;
        }
        
        // 保留原始的DeleteModule方法签名，以保持向后兼容性
        public VbaOperationResult DeleteModule(string moduleName)
        {
            // A null active project reaches the main overload's null check and yields that
            // failure.
            var vbProject = GetActiveProject();
            return DeleteModule(vbProject, moduleName);
        }
    }
}
