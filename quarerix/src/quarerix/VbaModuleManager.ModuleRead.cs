/*
 * Reads module details and source text from a VBA project through late-bound dynamic calls.
 * GetAllModules records each component's name, its type converted by ToModuleType, and its line
 * count. GetModuleCode returns the text of the first component whose name matches, obtained from
 * GetIndexedText. The parameterless overloads apply both to the project from GetActiveProject.
 */
using System;
using System.Collections.Generic;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        public List<VbaModuleInfo> GetAllModules(dynamic vbProject)
        {
            var modules = new List<VbaModuleInfo>();
            
            // A null project gives an empty list rather than null.
            if (vbProject == null) return modules;
            
            // Any exception stops the loop silently, so modules added before the failure are still
            // returned as a partial list.
            try
            {
                foreach (dynamic module in vbProject.VBComponents)
                {
                    modules.Add(new VbaModuleInfo
                    {
                        Name = module.Name,
                        Type = (VbaModuleType)ToModuleType(module.Type),
                        LineCount = module.CodeModule.CountOfLines
                    });
                }
            }
            catch (Exception) { }
            
            return modules;
        }
        
        public List<VbaModuleInfo> GetAllModules()
        {
            return GetAllModules(GetActiveProject());
        }
        
        public string GetModuleCode(dynamic vbProject, string moduleName)
        {
            if (vbProject == null) return null;
            
            try
            {
                foreach (dynamic module in vbProject.VBComponents)
                {
                    // The loop returns on the first match, so a later component with an equal name
                    // is never read.
                    if (module.Name == moduleName)
                    {
                        return (string)GetIndexedText(module);
                    }
                }
            }
            catch (Exception) { }
            
            // Null covers three cases: a null project, no matching name, or an exception.
            return null;
        }
        
        public string GetModuleCode(string moduleName)
        {
            return GetModuleCode(GetActiveProject(), moduleName);
        }
    }
}
