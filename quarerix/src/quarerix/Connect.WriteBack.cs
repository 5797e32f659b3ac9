/*
 * Moves code between the VBA editor and an external host through a bridge: three toolbar handlers
 * plus a helper that announces the active module. ExportActiveModule and ImportModuleFile2 follow
 * the same steps. Each resolves the target project and reads its saved file path, then opens a
 * progress form. IsWatchedByBridge decides whether the file is already tracked or needs a
 * workspace folder, and the gated action is wrapped in start and end sync messages when a project
 * key exists. SyncActiveModule asks the host for an AST update, either by forwarding a message or
 * by calling HostConnection directly. Every handler turns exceptions into a message box, and those
 * that open a progress form close it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Vbe.Interop;
using Microsoft.Office.Core;
using Newtonsoft.Json;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// 向VBE导出代码按钮点击事件处理
        /// </summary>
        /// <param name="ctrl">按钮控件</param>
        /// <param name="cancelDefault">是否取消默认行为</param>
        private void ExportActiveModule(CommandBarButton ctrl, ref bool cancelDefault)
        {
            // The context collects the module name, type, file path and branch flag that
            // context.Evaluate needs, and its Result field carries the outcome back to this
            // method.
            var context = new ExportContext2();
            context.Owner = this;
            // Declared outside the try so the finally block can reach it; on every early return
            // before the form opens it is still null when CloseProgressForm gets it.
            ProgressForm progress = null;
            try
            {
                // Runs before any lookup, so anything it throws is reported by the outer catch as
                // an export failure.
                EnsureWriteBackServices();
                context.ModuleName = null;
                // A value of 0 matches none of the switch cases below, so a type that was never
                // read keeps the StandardModule default.
                vbext_ComponentType componentType = 0;
                dynamic component = null;
                // The VBE lookups can throw COM errors, which are swallowed here; a throw while
                // reading the pane also skips the SelectedVBComponent fallback, and the empty-name
                // check below handles both cases.
                try
                {
                    var pane = vbe.ActiveCodePane;
                    if (pane != null)
                    {
                        var codeModule = pane.CodeModule;
                        if (codeModule != null)
                        {
                            var parent = codeModule.Parent;
                            component = parent;
                            context.ModuleName = parent.Name;
                            componentType = parent.Type;
                        }
                    }
                    // Falls back to the component selected in the Project window when no code pane
                    // is active or its module gave no name.
                    if (string.IsNullOrEmpty(context.ModuleName))
                    {
                        var selected = vbe.SelectedVBComponent;
                        if (selected != null)
                        {
                            component = selected;
                            context.ModuleName = selected.Name;
                            componentType = selected.Type;
                        }
                    }
                }
                catch (Exception)
                {
                }
                if (string.IsNullOrEmpty(context.ModuleName))
                {
                    MessageBox.Show("请先在VBE编辑器中选择一个活动组件，然后再导出。\n建议：\n- 在“工程”窗口选中模块/类模块/窗体；或\n- 打开对应的代码窗格确保其为活动窗格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Unlike the other two handlers, this one passes the found component to
                // ResolveTargetProject.
                dynamic project = ResolveTargetProject(component);
                if (project == null)
                {
                    MessageBox.Show("文件导出操作正在进行中，请稍候...", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                dynamic filePath = GetSavedProjectPath(project);
                // Component holds the file path from GetSavedProjectPath, not the VBE component itself.
                context.Component = filePath;
                if (string.IsNullOrEmpty(filePath))
                {
                    MessageBox.Show("文件导出操作正在进行中，请稍候...", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Component types not listed in the switch, such as ActiveX designers, are
                // exported as standard modules.
                context.ModuleType = VbaModuleType.StandardModule;
                switch (componentType)
                {
                    case vbext_ComponentType.vbext_ct_StdModule:
                        context.ModuleType = VbaModuleType.StandardModule;
                        break;
                    case vbext_ComponentType.vbext_ct_ClassModule:
                        context.ModuleType = VbaModuleType.ClassModule;
                        break;
                    case vbext_ComponentType.vbext_ct_MSForm:
                        context.ModuleType = VbaModuleType.UserForm;
                        break;
                    case vbext_ComponentType.vbext_ct_Document:
                        context.ModuleType = VbaModuleType.Document;
                        break;
                }
                var extension = Path.GetExtension(filePath);
                // The progress form is reported at 15, then 55, then 100 percent as the export
                // moves on.
                progress = OpenProgressForm("正在导出代码", extension, "开始转换AST树回写VBA文件" + context.ModuleName, 15);
                // ExcludeHidden holds whether the bridge already watches the file, so Evaluate
                // receives a null Path when the file is watched and the workspace folder when it
                // is not.
                context.ExcludeHidden = IsWatchedByBridge(filePath);
                // When IsWatchedByBridge returns false, FindWorkspaceFolder must yield a non-empty path, or the export stops
                // before any sync message or action runs.
                context.Path = context.ExcludeHidden ? null : FindWorkspaceFolder(filePath);
                if (!context.ExcludeHidden && string.IsNullOrEmpty(context.Path))
                {
                    MessageBox.Show("无法定位该文件末尾标记对应的源码行，自动对齐失败。\n请先保存并重新编译源代码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A project key is fetched only on the path where IsWatchedByBridge reported true; on the other
                // path no sync messages are sent around the action.
                var projectKey = context.ExcludeHidden ? Bridge.GetProjectKey() : null;
                if (context.ExcludeHidden && !string.IsNullOrEmpty(projectKey))
                {
                    ForwardMessage(SyncMessage.BuildExportStartMessage(projectKey));
                }
                // Cleared before the action, so an Evaluate that returns without setting it counts
                // as a failure.
                context.Result = false;
                UpdateProgressForm(progress, context.ExcludeHidden ? "正在转换" + context.ModuleName : "开始转换AST树回写VBA文件" + context.ModuleName, 55);
                // Result is read as soon as Execute returns, so the outcome has to be set by then.
                ActionGate.Execute(new Action(context.Evaluate));
                // The BuildExportEndMessage message is sent only when the matching BuildExportStartMessage message was sent before the
                // action, so the two always go out as a pair with the same project key.
                if (context.ExcludeHidden && !string.IsNullOrEmpty(projectKey))
                {
                    ForwardMessage(SyncMessage.BuildExportEndMessage(projectKey));
                }
                // Both branches of the conditional give the same text, so only the percentage
                // changes at this step.
                UpdateProgressForm(progress, context.Result ? "开始转换AST树回写VBA文件" + context.ModuleName : "开始转换AST树回写VBA文件" + context.ModuleName, 100);
                if (!context.Result)
                {
                    // The failure detail comes from Bridge.GetModuleName; an empty value falls
                    // back to a generic unknown-error text.
                    var error = Bridge.GetModuleName();
                    var detail = string.IsNullOrEmpty(error) ? "未知错误" : error;
                    // The format uses only {0} and {2}, so the box shows the module name and the
                    // detail, not the file path passed as argument 1.
                    MessageBox.Show(string.Format("写入 {0} 失败。\n{2}", context.ModuleName, context.Component, detail), "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            catch (Exception ex)
            {
                // Catches failures from EnsureWriteBackServices, the bridge and the action alike;
                // the progress form still closes in finally.
                MessageBox.Show("向VBE导出代码失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                CloseProgressForm(progress);
            }
        }
        /// <summary>
        /// Writes back the whole target project, not one module. It skips the active-component
        /// lookup and stores the saved path in ModuleName and the workspace folder in ModuleSource.
        /// context.RunOperation is the gated action.
        /// </summary>
        private void ImportModuleFile2(CommandBarButton ctrl, ref bool cancelDefault)
        {
            var context = new ImportContext();
            context.Owner = this;
            // Plays the role ExcludeHidden has in ExportActiveModule but is a local, so this code
            // passes the branch to RunOperation only by leaving ModuleSource null or filled.
            bool alreadyAligned;
            ProgressForm progress = null;
            try
            {
                EnsureWriteBackServices();
                // The overload with no argument is used because no single component is involved
                // here.
                object project = ResolveTargetProject();
                if (project == null)
                {
                    MessageBox.Show("文件导出操作正在进行中，请稍候...", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                context.ModuleName = GetSavedProjectPath(project);
                if (string.IsNullOrEmpty(context.ModuleName))
                {
                    MessageBox.Show("文件导出操作正在进行中，请稍候...", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The progress form shows only the file name, while the failure message below
                // shows the full path.
                var fileName = Path.GetFileName(context.ModuleName);
                progress = OpenProgressForm("正在导出全部AST到VBA文件", fileName, "开始转换AST树回写VBA文件", 15);
                alreadyAligned = IsWatchedByBridge(context.ModuleName);
                // When IsWatchedByBridge returns false, FindWorkspaceFolder must yield a non-empty source, or the import stops
                // before any sync message or action runs.
                context.ModuleSource = alreadyAligned ? null : FindWorkspaceFolder(context.ModuleName);
                if (!alreadyAligned && string.IsNullOrEmpty(context.ModuleSource))
                {
                    MessageBox.Show("无法定位该文件末尾标记对应的源码行，自动对齐失败。\n请先保存并重新编译源代码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A project key is fetched only on the path where IsWatchedByBridge reported true; on the other
                // path no sync messages are sent around the action.
                var projectKey = alreadyAligned ? Bridge.GetProjectKey() : null;
                if (alreadyAligned && !string.IsNullOrEmpty(projectKey))
                {
                    ForwardMessage(SyncMessage.BuildExportStartMessage(projectKey));
                }
                // Cleared before the action, so a RunOperation that never sets it is reported as a
                // failure.
                context.Succeeded = false;
                UpdateProgressForm(progress, alreadyAligned ? "正在执行全部文件AST回写VBA操作..." : "正在执行文件对齐+全部文件AST回写VBA操作...", 55);
                ActionGate.Execute(new Action(context.RunOperation));
                // The BuildExportEndMessage message is sent only when the matching BuildExportStartMessage message was sent before the
                // action, so the two always go out as a pair with the same project key.
                if (alreadyAligned && !string.IsNullOrEmpty(projectKey))
                {
                    ForwardMessage(SyncMessage.BuildExportEndMessage(projectKey));
                }
                // Both texts are identical, so only the percentage moves to 100.
                UpdateProgressForm(progress, context.Succeeded ? "开始转换AST树回写VBA文件" : "开始转换AST树回写VBA文件", 100);
                if (!context.Succeeded)
                {
                    var error = Bridge.GetModuleName();
                    var detail = string.IsNullOrEmpty(error) ? "未知错误" : error;
                    MessageBox.Show("写入 " + context.ModuleName + " 失败。\n" + detail, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("向VBE导出文件失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                CloseProgressForm(progress);
            }
        }
        /// <summary>
        /// Requests an AST update for the target project. It checks the bridge, the project, the
        /// saved path, the project key and the session, in that order, and the first failing check
        /// shows a warning and returns before any progress form opens.
        /// </summary>
        private void SyncActiveModule(CommandBarButton ctrl, ref bool cancelDefault)
        {
            ProgressForm progress = null;
            try
            {
                // Bridge is checked here because this handler does not call
                // EnsureWriteBackServices and later calls Bridge.GetProjectKey.
                if (Bridge == null)
                {
                    MessageBox.Show("服务未启动", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                bool success;
                string modulePath;
                object project = ResolveTargetProject();
                if (project == null)
                {
                    MessageBox.Show("服务未启动", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                modulePath = GetSavedProjectPath(project);
                if (string.IsNullOrEmpty(modulePath))
                {
                    MessageBox.Show("请先打开要更新 AST 的 VBA 代码窗口", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // This key becomes the ProjectId of the forwarded request.
                string text = Bridge.GetProjectKey();
                if (string.IsNullOrEmpty(text))
                {
                    MessageBox.Show("无法获取代码内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!HasActiveSession())
                {
                    MessageBox.Show("VBE 未连接，请重启后再试", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var fileName = Path.GetFileName(modulePath);
                progress = OpenProgressForm("正在读取VBA代码到AST", fileName, "正在执行VBA读取为AST操作...", 20);
                // Starts as true because the external-host path only forwards a message and gets
                // no result back, so that path never shows the failure box.
                success = true;
                string message = "开始转换VBA代码到AST";
                if (ShouldUseExternalHost())
                {
                    // Force is true and ModuleName is null, matching the arguments of the direct
                    // RequestSync call below; each request gets a new GUID and a UTC Unix time in
                    // milliseconds.
                    var request = new SyncMessage
                    {
                        MessageType = SyncMessageType.REQUEST_SYNC_TO_VBE,
                        ProjectId = text,
                        Sender = SyncSender.VbeSync,
                        ModuleName = null,
                        Force = true,
                        RequestId = Guid.NewGuid().ToString(),
                        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    UpdateProgressForm(progress, "AST更新已提交到主进程...", 70);
                    ForwardMessage(request);
                }
                else
                {
                    // The direct path needs a live HostConnection with at least one connection, or
                    // it warns and returns.
                    if (HostConnection == null || !HostConnection.HasConnections())
                    {
                        MessageBox.Show("未连接到 selrizo AST主进程，AST更新未同步。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    UpdateProgressForm(progress, "正在共享AST更新到各IDE...", 55);
                    // The null module name and the force flag mirror the fields of the forwarded
                    // request on the other path.
                    var result = HostConnection.RequestSync((string)null, true);
                    success = result.GetEnabled();
                    // The result's label is used when it is not null; otherwise a default text for
                    // success or failure is picked from success.
                    message = result.GetLabel() ?? (success ? "转换VBA代码到AST成功" : "转换VBA代码到AST失败");
                }
                UpdateProgressForm(progress, success ? "AST更新已完成" : "AST更新未完成", 100);
                if (!success)
                {
                    // The host's message is appended only here, so on success it is never shown.
                    MessageBox.Show("更新 " + modulePath + " 的 AST 失败。" + message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("更新 AST 到主程序失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                CloseProgressForm(progress);
            }
        }

        /// <summary>
        /// Sends nothing unless TrySubmitSelection returns true and a non-empty project key is
        /// available; all exceptions are swallowed, so callers never see a failure.
        /// </summary>
        private void NotifyModuleOpened()
        {
            try
            {
                if (!TrySubmitSelection())
                {
                    return;
                }
                // A null Bridge gives a null key through the null-conditional call, which ends the
                // method quietly.
                string projectKey = Bridge?.GetProjectKey();
                if (string.IsNullOrEmpty(projectKey))
                {
                    return;
                }

                string moduleName = null;
                // COM errors while reading the active pane are ignored and leave moduleName null.
                try
                {
                    var pane = vbe.ActiveCodePane;
                    if (pane != null)
                    {
                        var codeModule = pane.CodeModule;
                        if (codeModule != null)
                        {
                            var parent = codeModule.Parent;
                            if (parent != null)
                            {
                                moduleName = parent.Name;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                List<string> modules;
                // With no active module, null is passed to BuildSyncRequestMessage instead of an
                // empty list.
                if (moduleName == null)
                {
                    modules = null;
                }
                else
                {
                    modules = new List<string>();
                    modules.Add(moduleName);
                }
                SyncMessage openMessage = SyncMessage.BuildSyncRequestMessage(projectKey, SyncSender.VbeSync, modules, null);
                ForwardMessage(openMessage);
                // The follow-up BuildModuleRequestMessage message is always sent after the open message, in this order.
                SyncMessage followUp = SyncMessage.BuildModuleRequestMessage(projectKey);
                ForwardMessage(followUp);
            }
            catch (Exception)
            {
            }
        }
    }
}
