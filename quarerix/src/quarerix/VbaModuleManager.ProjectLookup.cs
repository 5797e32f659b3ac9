using System;
using System.IO;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using CommandBarComboBox = Microsoft.Office.Core.CommandBarComboBox;
using Microsoft.Win32;
using System.Net.Http;

namespace quarerix
{
    // VBA模块/窗体管理器
    public partial class VbaModuleManager
    {
        // 按路径解析当前项目
        private dynamic ResolveModulePath(string path)
        {
            using (var scope = new ResourceScope())
            {
                try
                {
                    dynamic project = scope.Track((object)((dynamic)hostObject).ActiveVBProject);
                    if (project == null) return null;
                    string comp = path?.Trim() ?? string.Empty;
                    bool hasExt = comp.EndsWith(".bas", StringComparison.OrdinalIgnoreCase) || comp.EndsWith(".cls", StringComparison.OrdinalIgnoreCase) || comp.EndsWith(".frm", StringComparison.OrdinalIgnoreCase);
                    // A path ending in .bas, .cls or .frm is rejected when the active project is
                    // protected, even before the file name is compared.
                    if (hasExt && IsProjectProtected(project)) return null;

                    string file = null;
                    // Reading FileName can throw, for example on a project that was never saved.
                    // That case becomes null, and the method returns null.
                    try { file = project.FileName as string; } catch { }
                    if (string.IsNullOrEmpty(file)) return null;

                    // Three tests are tried in turn: equivalent paths, the same file name, then a
                    // trimmed case-insensitive string match. Any one returning true hands back the
                    // project.
                    if (PathResolver.ArePathsEquivalent(file, path) || PathResolver.AreSameFileName(file, path) || string.Equals(file.Trim(), path.Trim(), StringComparison.OrdinalIgnoreCase))
                        return scope.Detach((object)project); // 路径匹配
                }
                catch (Exception) { }
                return null;
            }
        }

        // 按文件名查找项目（仅当唯一可用项目时）
        private dynamic FindModuleByFileName(string fileName)
        {
            using (var scope = new ResourceScope())
            {
                try
                {
                    string target = Path.GetFileName(fileName);
                    if (string.IsNullOrEmpty(target)) return null;

                    dynamic exact = null;
                    int matches = 0;
                    // Every project passes through the scope, so any that are not returned are
                    // released when the scope ends.
                    foreach (dynamic p in scope.Enumerate((object)((dynamic)hostObject).VBProjects))
                    {
                        try
                        {
                            if (!IsProjectAccessible(p)) continue;
                            if (IsProjectLocked(p)) continue;
                            matches++;
                            exact = p;
                        }
                        catch { }
                    }
                    // A project is only returned when exactly one open project is both accessible
                    // and unlocked. With two or more candidates the result is null even if one of
                    // them matches the name.
                    if (matches != 1 || exact == null) return null; // 唯一名命中

                    string f = null;
                    try { f = exact.FileName as string; } catch { }
                    string name = string.IsNullOrEmpty(f) ? null : Path.GetFileName(f);
                    if (!string.IsNullOrEmpty(name) && string.Equals(name, target, StringComparison.OrdinalIgnoreCase))
                        return scope.Detach((object)exact); // 精确文件名匹配
                }
                catch (Exception) { }
                return null;
            }
        }

        // 通过宿主句柄定位模块
        private dynamic LocateModuleHandle(string name)
        {
            try
            {
                IntPtr handle = IntPtr.Zero;
                // If no handle can be obtained, the lookup still goes ahead with IntPtr.Zero.
                try
                {
                    handle = ResourceScope.GetHandle(hostObject);
                }
                catch { }
                dynamic result = DynamicCallSites5.ResolveNamedValue(name, handle);
                if (result != null) return result;
            }
            catch (Exception) { }
            return null;
        }
    }
}
