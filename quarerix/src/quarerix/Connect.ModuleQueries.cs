/*
 * Answers three kinds of query message about the VBA host: the workbook list, whether a named
 * module exists, and the module list with line counts. Each handler takes the ProjectId from the
 * incoming message and always replies through ForwardMessage, with a success flag and text from
 * Strings.Get. Any exception becomes a failure reply with ex.Message appended. The module handlers
 * locate the project with FindProject, and CollectModuleInfo creates the shared moduleManager on
 * first use and reuses it afterwards.
 */
using Extensibility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Finds the cache entry for the VBE main window handle; a missing entry or Application, or
        /// an empty entry list, gives a failure reply, each with its own text. Otherwise each entry
        /// is mapped through CallbackHolder.Default.MapItem, and the count goes into the formatted
        /// text, so two workbooks produce a success reply carrying two items.
        /// </summary>
        private void ListModules(SyncMessage message) { string projectId = message.ProjectId; try { var entry = DynamicCallSiteCache.FromHandle(new IntPtr(vbe.MainWindow.HWnd)); if (entry == null || entry.Application == null) { ForwardMessage(SyncMessage.CreateWorkbookList(projectId, false, Strings.Get(-281296692))); return; } var excel = DynamicCallSiteCache.GetEntries(entry); if (excel == null || excel.Count == 0) { ForwardMessage(SyncMessage.CreateWorkbookList(projectId, false, Strings.Get(-281294411))); return; } var items = excel.Select(CallbackHolder.Default.MapItem).ToList(); ForwardMessage(SyncMessage.CreateWorkbookList(projectId, true, string.Format(Strings.Get(-281294420), excel.Count), items)); } catch (Exception ex) { ForwardMessage(SyncMessage.CreateWorkbookList(projectId, false, Strings.Get(-281294451) + ex.Message)); } }

        /// <summary>
        /// Compares the project's component names with exact, case-sensitive string equality and stops at the
        /// first match. When the project lookup fails, the error text falls back to the project id
        /// if no error was returned.
        /// </summary>
        private void HasModule(SyncMessage message) { string projectId = message.ProjectId; string moduleName = message.ModuleName; try { var app = FindProject(projectId, out string appErr); if (app == null) { ForwardMessage(SyncMessage.CreateModuleCheck(projectId, moduleName, false, Strings.Get(-281294496) + (appErr ?? projectId))); return; } bool bxFound = false; foreach (var wb in ((dynamic)app).VBComponents) { if (wb.Name == moduleName) { bxFound = true; break; } } ForwardMessage(SyncMessage.CreateModuleCheck(projectId, moduleName, bxFound, bxFound ? Strings.Get(-281294540) : Strings.Get(-281294521))); } catch (Exception ex) { ForwardMessage(SyncMessage.CreateModuleCheck(projectId, moduleName, false, Strings.Get(-281294555) + ex.Message)); } }

        /// <summary>
        /// Every reply copies RequestId from the request, on the failure and exception paths too,
        /// and failures carry an empty list. Each module's Type is sent as its enum name via
        /// ToString.
        /// </summary>
        private void CollectModuleInfo(SyncMessage message) { string projectId = message.ProjectId; try { var app = FindProject(projectId, out string appErr); if (app == null) { var failure = SyncMessage.CreateModuleList(projectId, new List<FileEntry>(), false, Strings.Get(-281294576) + (appErr ?? projectId)); failure.RequestId = message.RequestId; ForwardMessage(failure); return; } if (moduleManager == null) { moduleManager = new VbaModuleManager(vbe); } var wbs = new List<FileEntry>(); foreach (var module in moduleManager.EnumerateVbaModules(app)) { wbs.Add(new FileEntry { Name = module.Name, Type = module.Type.ToString(), LineCount = module.LineCount }); } var response = SyncMessage.CreateModuleList(projectId, wbs, true, string.Format(Strings.Get(-281294638), wbs.Count)); response.RequestId = message.RequestId; ForwardMessage(response); } catch (Exception ex) { var errorResponse = SyncMessage.CreateModuleList(projectId, new List<FileEntry>(), false, Strings.Get(-281294669) + ex.Message); errorResponse.RequestId = message.RequestId; ForwardMessage(errorResponse); } }
    }
}
