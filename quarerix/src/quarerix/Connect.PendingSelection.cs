/*
 * Handles incoming cursor-position sync messages for VBA modules. SyncModuleState drops messages
 * with no module name and messages already pending. It then either applies the position at once,
 * records only its position fields, or stores a copy until FlushPendingRequest later takes and
 * applies it. The pendingRequest and hasPendingRequest pair is shared state, read and written only
 * under syncLock. Helpers resolve or guess a module's type, compare and copy messages, forward
 * lean messages and blank out position fields turned off in settings.
 */
using System;

namespace quarerix
{
    public partial class Connect
    {
        /// <summary>
        /// Scans the list that moduleManager.ModuleManager returns for the component and takes the
        /// first entry whose Name matches path, ignoring case. On a null component, empty path,
        /// missing manager, no match or any exception it returns false, and moduleType is left as
        /// StandardModule.
        /// </summary>
        private bool TryResolveModule(dynamic component, string path, out VbaModuleType moduleType)
        {
            moduleType = VbaModuleType.StandardModule;

            if (component == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (moduleManager == null)
            {
                return false;
            }

            // Failures in the dynamic lookup are swallowed, so an error reads the same as "not
            // found".
            try
            {
                var modules = moduleManager.ModuleManager(component);

                foreach (dynamic moduleInfo in modules)
                {
                    if (string.Equals(moduleInfo.Name, path, StringComparison.OrdinalIgnoreCase))
                    {
                        moduleType = moduleInfo.Type;

                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Guesses the type from the file name; path must not be null, but fullPath may be.
        /// Examples: "Sheet1.cls" gives Document, "Helper.cls" gives ClassModule, "Form1.frm" gives
        /// UserForm and "Util.bas" gives StandardModule. Every branch returns a value.
        /// </summary>
        private VbaModuleType? InferModuleType(string path, string fullPath)
        {
            if (path.EndsWith(".cls", StringComparison.OrdinalIgnoreCase))
            {
                // These Contains checks are case-sensitive, unlike the checks on path, and a null
                // fullPath simply fails them.
                if (fullPath?.Contains("Document") == true || fullPath?.Contains("ThisWorkbook") == true)
                {
                    return VbaModuleType.Document;
                }

                // Otherwise a ThisWorkbook or Sheet prefix also makes a document module. The
                // prefix compare ignores case.
                if (path.StartsWith("ThisWorkbook", StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith("Sheet", StringComparison.OrdinalIgnoreCase))
                {
                    return VbaModuleType.Document;
                }

                return VbaModuleType.ClassModule;
            }

            if (path.EndsWith(".frm", StringComparison.OrdinalIgnoreCase))
            {
                return VbaModuleType.UserForm;
            }

            return VbaModuleType.StandardModule;
        }

        /// <summary>
        /// Known values pass through unchanged, while null or any value outside the four cases,
        /// such as a cast integer, becomes StandardModule.
        /// </summary>
        private VbaModuleType NormalizeModuleType(VbaModuleType? moduleType)
        {
            if (!moduleType.HasValue)
            {
                return VbaModuleType.StandardModule;
            }

            switch (moduleType.Value)
            {
                case VbaModuleType.StandardModule:
                    return VbaModuleType.StandardModule;
                case VbaModuleType.ClassModule:
                    return VbaModuleType.ClassModule;
                case VbaModuleType.UserForm:
                    return VbaModuleType.UserForm;
                case VbaModuleType.Document:
                    return VbaModuleType.Document;
                default:
                    return VbaModuleType.StandardModule;
            }
        }

        private void QueueRequest(
            string moduleName,
            bool operationContainerClearUnsupported,
            string documentPath,
            FileOperationType? wireFileOperationOverride,
            string vbeModuleUuid)
        {
            // Nothing is stored here: the lean message goes straight to ForwardMessage.
            SyncMessage payload = SyncMessage.CreateLean(
                moduleName,
                operationContainerClearUnsupported,
                documentPath,
                wireFileOperationOverride,
                vbeModuleUuid);
            ForwardMessage(payload);
        }

        /// <summary>
        /// 判断两条同步消息是否指向同一工程、同一模块及同一位置。
        /// </summary>
        private static bool IsSameRequest(SyncMessage before, SyncMessage after)
        {
            // A null on either side counts as different, even when both are null.
            if (before == null || after == null)
            {
                return false;
            }

            // Names compare case-sensitively, so "Module1" and "module1" differ. Two null
            // positions are equal, and Content and FilePath are not compared.
            return string.Equals(before.ProjectId, after.ProjectId, StringComparison.Ordinal)
                && string.Equals(before.ModuleName, after.ModuleName, StringComparison.Ordinal)
                && before.LineNumber == after.LineNumber
                && before.ColumnNumber == after.ColumnNumber
                && before.TopLineNumber == after.TopLineNumber;
        }

        /// <summary>
        /// Builds a new message from the identity and position fields and then sets Content; any
        /// other field of update is not carried over. A null input gives null.
        /// </summary>
        private static SyncMessage CloneRequest(SyncMessage update)
        {
            if (update == null)
            {
                return null;
            }

            SyncMessage copy = SyncMessage.Create(
                update.ProjectId,
                update.ModuleName,
                update.ModuleType,
                update.FilePath,
                update.LineNumber,
                update.ColumnNumber,
                update.TopLineNumber);
            copy.Content = update.Content;
            return copy;
        }

        /// <summary>
        /// 取出并应用暂存的同步请求。
        /// </summary>
        private void FlushPendingRequest()
        {
            SyncMessage request;
            // Taking and clearing under the lock lets each stored request be applied at most once,
            // even if two flushes race.
            lock (syncLock)
            {
                if (!hasPendingRequest || pendingRequest == null)
                {
                    return;
                }

                request = pendingRequest;
                hasPendingRequest = false;
                pendingRequest = null;
            }

            try
            {
                // The request is applied outside the lock, and its exceptions are swallowed, so a
                // failed apply is lost rather than retried.
                ApplyCodePaneSelection(request);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// VBE 主窗口在前台时直接应用；否则按设置记录位置或暂存请求。
        /// </summary>
        private void SyncModuleState(SyncMessage update)
        {
            string moduleName = update.ModuleName;
            int? lineNumber = update.LineNumber;
            int? columnNumber = update.ColumnNumber;
            int? topLineNumber = update.TopLineNumber;

            if (string.IsNullOrEmpty(moduleName))
            {
                return;
            }

            lock (syncLock)
            {
                // This only suppresses a repeat of what is already stored; repeats arriving while
                // the VBE window is in front are applied each time.
                if (hasPendingRequest && IsSameRequest(pendingRequest, update))
                {
                    return;
                }
            }

            try
            {
                // If the main window is hidden, or reading it fails, the message is dropped and
                // not stored.
                if (!IsWindowVisible(new IntPtr(vbe.MainWindow.HWnd)))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            IntPtr foregroundWindow;
            try
            {
                foregroundWindow = GetForegroundWindow();
            }
            catch
            {
                // A zero handle makes isVbeForeground false and skips the external-foreground
                // branch, so the message ends up stored as pending.
                foregroundWindow = IntPtr.Zero;
            }

            IntPtr mainWindowHandle;
            try
            {
                mainWindowHandle = new IntPtr(vbe.MainWindow.HWnd);
            }
            catch
            {
                return;
            }

            bool isVbeForeground = foregroundWindow != IntPtr.Zero && IsSameOwnerWindow(foregroundWindow, mainWindowHandle);

            if (UserConfig.AppSettings.Instance.SkipVbeModuleMirrorWhenExternalForeground
                && foregroundWindow != IntPtr.Zero
                && !IsSameOwnerWindow(foregroundWindow, mainWindowHandle))
            {
                // Only these position fields are kept here, and no pendingRequest is set, so
                // FlushPendingRequest will not apply this message.
                pendingModuleName = moduleName;
                pendingCursorLine = lineNumber;
                pendingCursorColumn = columnNumber;
                pendingTopLine = topLineNumber;
                return;
            }

            if (!isVbeForeground)
            {
                lock (syncLock)
                {
                    // A newer message replaces any older stored one; the stored copy is a separate
                    // object from update.
                    pendingRequest = CloneRequest(update);
                    hasPendingRequest = true;
                }

                return;
            }

            ApplyCodePaneSelection(update);
        }

        /// <summary>
        /// 按「显示行号」与「光标所在列」开关清除消息中未启用的位置字段。
        /// </summary>
        private static void ClearDisabledSyncFields(SyncMessage update)
        {
            // When both switches are off, all three position fields are cleared. With only the
            // column switch off, only ColumnNumber goes. With only the line switch off,
            // TopLineNumber is cleared but LineNumber is kept.
            if (update == null)
            {
                return;
            }

            // Both settings are read before anything is changed, so if reading them throws, the
            // message stays as it was.
            try
            {
                bool lineOn = UserConfig.AppSettings.Instance.LineNumberSyncEnabled;
                bool colOn = UserConfig.AppSettings.Instance.CursorColumnSyncEnabled;
                if (!lineOn && !colOn)
                {
                    update.LineNumber = null;
                    update.ColumnNumber = null;
                    update.TopLineNumber = null;
                    return;
                }

                if (!colOn)
                {
                    update.ColumnNumber = null;
                }

                if (!lineOn)
                {
                    update.TopLineNumber = null;
                }
            }
            catch
            {
            }
        }
    }
}
