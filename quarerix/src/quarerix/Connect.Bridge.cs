using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Extensibility;
using quarerix.UserConfig;

namespace quarerix
{
    /// <summary>
    /// The editor extension's messages that DispatchMessage hands on (SYNC_REQUEST, CONFLICT_RESOLVE,
    /// EXPORT_REQUEST, RUN_MACRO, FILE_OPERATION's runner) and the helpers HandleCommand and
    /// ConnectProject call.
    /// </summary>
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// SYNC_REQUEST: the editor changed files in the workspace; each changed module file is
        /// imported into the project, and one SYNC_RESPONSE reports how many came in.
        /// </summary>
        private void RunCommand(SyncMessage message)
        {
            string projectId = message.ProjectId;
            object project = FindProject(projectId, out string projectError);
            if (project == null)
            {
                ForwardMessage(WithRequestId(SyncMessage.BuildSyncResponseMessage(projectId, false, "未找到项目：" + (projectError ?? projectId)), message));
                return;
            }
            string root = !string.IsNullOrEmpty(message.WorkspacePath) ? message.WorkspacePath : Bridge?.GetWorkspacePath();
            var imported = new List<string>();
            var failed = new List<string>();
            ActionGate.Execute(() =>
            {
                foreach (string file in message.ChangedFiles ?? new List<string>())
                {
                    string path = string.IsNullOrEmpty(root) ? file : Path.Combine(root, file);
                    bool ok = false;
                    try
                    {
                        ok = File.Exists(path) && moduleManager.ImportModuleByPath(project, path);
                    }
                    catch (Exception)
                    {
                    }
                    (ok ? imported : failed).Add(file);
                }
            });
            string text = string.Format("已同步 {0} 个文件", imported.Count) + (failed.Count > 0 ? "，失败：" + string.Join(", ", failed) : string.Empty);
            ForwardMessage(WithRequestId(SyncMessage.BuildSyncResponseMessage(projectId, failed.Count == 0, text), message));
        }

        /// <summary>
        /// CONFLICT_RESOLVE: the editor settles conflicts on its side; the add-in has nothing to do.
        /// </summary>
        private void DoNothing(SyncMessage message)
        {
        }

        /// <summary>
        /// EXPORT_REQUEST: writes the project's modules to the workspace under the action gate and
        /// answers with one EXPORT_RESPONSE.
        /// </summary>
        private void RunGuardedAction(SyncMessage message)
        {
            string projectId = message.ProjectId;
            object project = FindProject(projectId, out string projectError);
            if (project == null)
            {
                ForwardMessage(WithRequestId(SyncMessage.BuildExportResponseMessage(projectId, false, "未找到项目：" + (projectError ?? projectId)), message));
                return;
            }
            string folder = !string.IsNullOrEmpty(message.WorkspacePath) ? message.WorkspacePath : Bridge?.GetWorkspacePath();
            bool exported = false;
            string error = null;
            ActionGate.Execute(() =>
            {
                try
                {
                    exported = moduleManager.ExportProject(project, folder);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            });
            ForwardMessage(WithRequestId(SyncMessage.BuildExportResponseMessage(projectId, exported, exported ? "导出完成" : "导出失败" + (error == null ? string.Empty : "：" + error)), message));
        }

        /// <summary>
        /// RUN_MACRO: runs the macro with popup capture; RunPopupTestCase answers through ExecuteCommand.
        /// </summary>
        private void RunMacro(SyncMessage message)
        {
            RunPopupTestCase(message);
        }

        /// <summary>
        /// Sends the RUN_MACRO_RESPONSE for the macro run whose request id RunPopupTestCase keeps in
        /// asyncContext.
        /// </summary>
        private void ExecuteCommand(string caseId, bool success, string message, List<ErrorPromptModel> dialogs)
        {
            SyncMessage response = SyncMessage.BuildRunMacroResponseMessage(caseId, success, message, dialogs);
            response.RequestId = asyncContext.Value;
            ForwardMessage(response);
        }

        /// <summary>
        /// True while the editor is blocked by a prompt (the same test the bridge's worker loop makes);
        /// every caller uses it as "busy": work is queued or skipped while it holds.
        /// </summary>
        private bool IsVbeReady()
        {
            return BusyFlags.IsPromptOpen();
        }

        /// <summary>
        /// Waits up to 3 s, polling every 100 ms, for the editor to stop being busy; null when it did,
        /// otherwise the reason.
        /// </summary>
        private string WaitForVbe()
        {
            for (int waited = 0; IsVbeReady(); waited += 100)
            {
                if (waited >= 3000)
                {
                    return "VBE 正忙（有未关闭的对话框）";
                }
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// An auto-sync file operation that arrives while the editor is busy: it can go ahead only when
        /// two-way sync is on, its project is open, and the editor becomes free within WaitForVbe's
        /// wait; otherwise reason says why, after the given label.
        /// </summary>
        private bool TryApplyAutoSync(SyncMessage message, object project, string label, out string reason)
        {
            if (!AppSettings.Instance.EnableAutoVbeSync)
            {
                reason = label + "：双向同步已关闭";
            }
            else if (project == null)
            {
                reason = label + "：未找到项目 " + message.ProjectId;
            }
            else
            {
                string wait = WaitForVbe();
                reason = wait == null ? null : label + "：" + wait;
            }
            return reason == null;
        }

        /// <summary>
        /// Records a path under its hash (the id the editor extension pairs with, as in
        /// WebSocketBridge.ComputeHash), valued with the entry's name; an empty path adds nothing.
        /// </summary>
        private bool TryAddPathEntry(string key, string path, ref MessageFields fields)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (fields.Values == null)
            {
                fields.Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            fields.Values[WebSocketBridge.ComputeHash(path)] = key;
            return true;
        }

        private static SyncMessage WithRequestId(SyncMessage response, SyncMessage request)
        {
            response.RequestId = request.RequestId;
            return response;
        }

        /// <summary>
        /// One FILE_OPERATION, run by HandleCommand under the action gate against the project in
        /// Payload: CREATE/CHANGE write the module's code, DELETE removes it, RENAME renames
        /// OldModuleName to ModuleName. IsConfirmed and ErrorMessage carry the outcome back, and the
        /// operation's sequence number is recorded once it has run.
        /// </summary>
        private sealed class FileOperationRunner
        {
            public Connect Owner;
            public SyncMessage Options;
            public FileOperationType? OperationType;
            public string ModuleName;
            public string Content;
            public VbaModuleType? ModuleKind;
            public string FilePath;
            public object Payload;
            public bool IsConfirmed;
            public string ErrorMessage;

            public void Run()
            {
                try
                {
                    string result;
                    switch (OperationType)
                    {
                        case FileOperationType.DELETE:
                            IsConfirmed = Owner.TryResolveModule(Payload, ModuleName, out result);
                            break;
                        case FileOperationType.RENAME:
                            VbaOperationResult renamed = Owner.moduleManager.RenameModule(Payload, Options.OldModuleName, ModuleName);
                            IsConfirmed = renamed.Success;
                            result = renamed.Success ? renamed.Message : renamed.Error;
                            break;
                        default:
                            IsConfirmed = Owner.TryValidateModule(Payload, ModuleName, ModuleKind, Content, out result);
                            break;
                    }
                    ErrorMessage = result ?? string.Empty;
                    // Its sequence number is now the newest for these module names, so an older
                    // operation arriving later is refused as stale (TryFindStaleReason).
                    Owner.UpdateVersion(Options);
                }
                catch (Exception ex)
                {
                    IsConfirmed = false;
                    ErrorMessage = ex.Message;
                }
            }
        }
    }

    /// <summary>
    /// Path entries ConnectProject collects to check a CONNECT request's id against (hash → entry name).
    /// </summary>
    internal struct MessageFields
    {
        public Dictionary<string, string> Values;
    }

    /// <summary>
    /// The answer to a CONNECT request: a CONFIRM message.
    /// </summary>
    internal static class ConnectRequest
    {
        public static SyncMessage CreateResponse(string projectId, bool success, string message)
        {
            return SyncMessage.BuildConfirmMessage(projectId, success, message);
        }
    }
}
