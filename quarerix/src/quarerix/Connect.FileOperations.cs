/*
 * Runs one incoming sync command as a file operation on a VBA project and reports the outcome
 * through QueueRequest. HandleCommand copies the message into a FileOperationRunner and rejects
 * stale requests. It queues the command with Enqueue while IsVbeReady or an enabled Bridge holds,
 * or while WaitForVbe gives a reason, and otherwise finds the project and runs runner.Run through
 * ActionGate. The lazily created moduleManager field is shared with the helpers below, which name,
 * check and resolve modules through it.
 */
using System;
using System.IO;
using Extensibility;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        private void HandleCommand(SyncMessage msg)
        {
            var runner = new FileOperationRunner();
            runner.Owner = this;
            runner.Options = msg;
            var id = runner.Options.ProjectId;
            runner.OperationType = runner.Options.OperationType;
            runner.ModuleName = runner.Options.ModuleName;
            runner.Content = runner.Options.Content;
            runner.ModuleKind = runner.Options.ModuleType;
            runner.FilePath = runner.Options.FilePath;
            var opId = runner.Options.OpId;
            string projectError = null;
            runner.Payload = null;

            // A stale request fails at once with success false and is not queued.
            if (TryFindStaleReason(runner.Options, out string validationError))
            {
                QueueRequest(id, false, validationError, runner.OperationType, opId);
                return;
            }

            // For auto-sync, the project found here stays in runner.Payload so FindProject is not
            // called twice. A failed TryApplyAutoSync queues the command and reports success true
            // with its reason.
            if (runner.Options.AutoSync)
            {
                if (IsVbeReady() || Bridge != null && Bridge.isEnabled)
                {
                    runner.Payload = FindProject(id, out projectError);
                    string autoSyncReason;
                    if (!TryApplyAutoSync(runner.Options, runner.Payload, Strings.Get(-281289755), out autoSyncReason))
                    {
                        Enqueue(runner.Options);
                        QueueRequest(id, true, autoSyncReason + Strings.Get(-281295616), runner.OperationType, opId);
                        return;
                    }
                }
            }

            // While either condition holds, any other command is queued instead of run now; an
            // auto-sync command that passed above goes on. The reason text depends on which
            // condition matched.
            else if (IsVbeReady() || Bridge != null && Bridge.isEnabled)
            {
                Enqueue(runner.Options);
                string busyReason = IsVbeReady() ? Strings.Get(-281289842) : Strings.Get(-281289817);
                QueueRequest(id, true, busyReason + Strings.Get(-281295616), runner.OperationType, opId);
                return;
            }

            // A null result means the command may run now. Any other text is reported with the
            // command queued.
            string waitReason = WaitForVbe();
            if (waitReason != null)
            {
                Enqueue(runner.Options);
                QueueRequest(id, true, waitReason + Strings.Get(-281295657), runner.OperationType, opId);
                return;
            }

            // Created on first run only. TryValidateModule and TryResolveModule use this field
            // without a null check.
            if (moduleManager == null)
            {
                moduleManager = new VbaModuleManager(vbe);
            }

            if (runner.Payload == null)
            {
                runner.Payload = FindProject(id, out projectError);
            }

            // With an empty projectError the message ends in the project id, otherwise in the
            // lookup error text.
            if (runner.Payload == null)
            {
                string error;
                if (string.IsNullOrEmpty(projectError))
                {
                    error = Strings.Get(-281295678) + id;
                }
                else
                {
                    error = Strings.Get(-281295713) + projectError;
                }
                QueueRequest(id, false, error, runner.OperationType, opId);
                return;
            }

            // QueueRequest reads both fields right after Execute returns, so these defaults are
            // reported if Run leaves them unset.
            runner.IsConfirmed = false;
            runner.ErrorMessage = string.Empty;
            ActionGate.Execute(new Action(runner.Run));
            QueueRequest(id, runner.IsConfirmed, runner.ErrorMessage, runner.OperationType, opId);
        }

        /// <summary>
        /// Tries the manager's answer first, then PathResolver, then the raw file name. The first
        /// two are cut after a known extension and stripped of their directory by Path.GetFileName.
        /// </summary>
        private string GetModuleFileName(dynamic file)
        {
            if (moduleManager != null)
            {
                string managedName = moduleManager.GetModuleType(file);
                if (!string.IsNullOrEmpty(managedName))
                {
                    return Path.GetFileName(PathResolver.TrimAfterKnownExtension(managedName));
                }
            }

            string resolvedName = PathResolver.ResolveFilePath(file);
            if (!string.IsNullOrEmpty(resolvedName))
            {
                return Path.GetFileName(PathResolver.TrimAfterKnownExtension(resolvedName));
            }

            return file.Name;
        }

        /// <summary>
        /// Gives false while moduleManager is still null.
        /// </summary>
        private bool IsModuleLoaded(dynamic moduleName) => moduleManager?.ModuleExists(moduleName) ?? false;

        /// <summary>
        /// An empty name fails before the manager is called. On success the result text is built
        /// around the name, and on failure the manager's error is used, or a fixed text if it is
        /// null.
        /// </summary>
        private bool TryValidateModule(dynamic file, string name, VbaModuleType? suggestedType, string regenerateContent, out string resultCode)
        {
            resultCode = string.Empty;
            if (string.IsNullOrEmpty(name))
            {
                resultCode = Strings.Get(-281295803);
                return false;
            }

            VbaModuleType vbaModuleType = NormalizeModuleType(suggestedType);
            var result = moduleManager.CheckAndSyncModuleResult(file, name, vbaModuleType, regenerateContent);

            if (result.Success)
            {
                resultCode = Strings.Get(-281332350) + name + Strings.Get(-281295837);
                return true;
            }
            else
            {
                resultCode = result.Error ?? Strings.Get(-281295856);
                return false;
            }
        }

        private bool TryResolveModule(dynamic moduleName, string sourceCode, out string resultCode)
        {
            resultCode = string.Empty;
            // The empty-source check reuses the same text as the empty-name check in
            // TryValidateModule.
            if (string.IsNullOrEmpty(sourceCode))
            {
                resultCode = Strings.Get(-281295803);
                return false;
            }

            var result = moduleManager.ResolveModule(moduleName, sourceCode);

            if (result.Success)
            {
                // ?? binds looser than +, so a non-null Message is used as is and only a null one
                // gets the concatenated text.
                resultCode = result.Message ?? Strings.Get(-281332350) + sourceCode + Strings.Get(-281294858);
                return true;
            }
            else
            {
                resultCode = result.Error ?? Strings.Get(-281294855);
                return false;
            }
        }
    }
}
