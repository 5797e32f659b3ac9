/*
 * Looks up one VBA module's source for a sync request and builds a plain-text diagnostics section.
 * RunLookup resolves the project, finds the named component and reads its code module. Every
 * outcome, success or failure, is sent back through ForwardMessage as a SyncMessage. Failures
 * carry empty code, a false flag and an error text. AppendDiagnostics writes host and connection
 * status once initialized, or port details otherwise.
 */
using System;
using System.Collections;
using System.Text;

namespace quarerix
{
    public partial class Connect
    {
        private void RunLookup(SyncMessage message)
        {
            string projectId = message.ProjectId;
            string moduleName = message.ModuleName;

            try
            {
                string projectName;
                // On a null project, projectName may also be null, so the error text falls back to
                // projectId.
                dynamic project = FindProject(projectId, out projectName);
                if (project == null)
                {
                    ForwardMessage(SyncMessage.Create(projectId, moduleName, string.Empty, false, Strings.Get(-281294496) + (projectName ?? projectId)));
                    return;
                }

                object component = null;
                // The first component whose Name equals moduleName wins, and later duplicates are
                // never reached.
                foreach (object item in (IEnumerable)project.VBComponents)
                {
                    if (((dynamic)item).Name == moduleName)
                    {
                        component = item;
                        break;
                    }
                }

                if (component == null)
                {
                    ForwardMessage(SyncMessage.Create(projectId, moduleName, string.Empty, false, Strings.Get(-281294521)));
                    return;
                }

                string code = string.Empty;
                try
                {
                    dynamic codeModule = ((dynamic)component).CodeModule;
                    // A module with zero lines skips the read, so it is reported as a success with
                    // empty code.
                    if (codeModule != null && codeModule.CountOfLines > 0)
                    {
                        code = codeModule.Lines[1, codeModule.CountOfLines];
                    }
                }
                catch (Exception readError)
                {
                    ForwardMessage(SyncMessage.Create(projectId, moduleName, string.Empty, false, Strings.Get(-281294692) + readError.Message));
                    return;
                }

                ForwardMessage(SyncMessage.Create(projectId, moduleName, code, true, Strings.Get(-281294729)));
            }
            catch (Exception ex)
            {
                ForwardMessage(SyncMessage.Create(projectId, moduleName, string.Empty, false, Strings.Get(-281294746) + ex.Message));
            }
        }

        private void AppendDiagnostics(StringBuilder builder)
        {
            builder.AppendLine(Strings.Get(-281294763));
            // Host state is only queried after initialization; before that, the section lists the
            // two port texts instead.
            if (isInitialized)
            {
                bool hostRunning = IsHostProcessRunning();
                bool connected = Host != null && Host.IsConnected();
                builder.AppendLine(Strings.Get(-281294784));
                builder.AppendLine(Strings.Get(-281293837));
                builder.AppendLine(Strings.Get(-281293930) + (hostRunning ? Strings.Get(-281293960) : Strings.Get(-281293939)));
                builder.AppendLine(Strings.Get(-281293993) + (connected ? Strings.Get(-281294017) : Strings.Get(-281294002)));
            }
            else
            {
                builder.AppendLine(Strings.Get(-281294036));
                builder.AppendLine(Strings.Get(-281294067));
                builder.AppendLine(Strings.Get(-281294176) + GetSyncPortText() + Strings.Get(-281294217) + GetMcpPortText());
            }

            // The trailing blank line separates this section from whatever the caller appends
            // next.
            builder.AppendLine();
        }
    }
}
