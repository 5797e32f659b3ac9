/*
 * Exports a VBA project's components into a workspace folder and records them in an indented JSON
 * project file. ExportProject sets the shared ComponentExporter.BackupInProgress flag for the
 * whole run. It calls ProtectVBProject and then UnprotectVBProject to get the host file, runs
 * ExportModules, creates the subfolders and exports each component with a name map. It then writes
 * the JSON, saves the process identity and publishes the workspace. WaitForModuleReady exports a
 * single module only when NeedsExport says so.
 */
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        internal void WaitForModuleReady(dynamic op)
        {
            if (!NeedsExport(op))
            {
                return;
            }

            // The prior value is restored rather than cleared, so a call made during ExportProject
            // leaves the flag set for the outer run.
            bool wasBackupInProgress = ComponentExporter.BackupInProgress;
            try
            {
                ComponentExporter.BackupInProgress = true;
                ExportModule(op);
                Thread.Sleep(1000);
                // After the one-second pause, an export that is still pending is thrown as an
                // error.
                if (IsExportPending(op))
                {
                    throw new InvalidOperationException(Strings.Get(-281456094));
                }
            }
            finally
            {
                ComponentExporter.BackupInProgress = wasBackupInProgress;
            }
        }

        public bool ExportProject(dynamic vbProject, out string errorMessage, string exportPath = null, bool onlyIfWorkspaceMissing = false)
        {
            errorMessage = null;
            if (vbProject == null)
            {
                errorMessage = Strings.Get(-281453123);
                return false;
            }

            try
            {
                ComponentExporter.BackupInProgress = true;
                ProtectVBProject(vbProject);
                Thread.Sleep(1000);
                dynamic hostFile = UnprotectVBProject(vbProject);
                // A non-null message from ExportModules stops the run before any folder is
                // created.
                errorMessage = ExportModules(hostFile, GetProjectName(vbProject));
                if (errorMessage != null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(exportPath))
                {
                    exportPath = PathResolver.GetExportPath(hostFile);
                }
                // When the state check runs, Ready returns success without exporting again,
                // Missing falls through to a full export, and any other state fails with the
                // check's message.
                if (onlyIfWorkspaceMissing)
                {
                    WorkspacePathState state = ResultParser.CheckDirectoryAccess(exportPath, out string stateMessage);
                    LogWriter.WriteLog(string.Format(Strings.Get(-281453251), exportPath ?? Strings.Get(-281285152), state, stateMessage));
                    if (state == WorkspacePathState.Ready)
                    {
                        return true;
                    }
                    if (state != WorkspacePathState.Missing)
                    {
                        errorMessage = stateMessage;
                        return false;
                    }
                }
                // CreateDirectory does nothing for folders that already exist, so exporting over
                // an existing workspace does not fail here.
                Directory.CreateDirectory(exportPath);
                Directory.CreateDirectory(Path.Combine(exportPath, Strings.Get(-281343431)));
                Directory.CreateDirectory(Path.Combine(exportPath, Strings.Get(-281343436)));
                Directory.CreateDirectory(Path.Combine(exportPath, Strings.Get(-281343339)));
                Directory.CreateDirectory(Path.Combine(exportPath, Strings.Get(-281294996)));
                var project = new ProjectInfo
                {
                    HostFile = hostFile,
                    HostType = GetHostType(vbProject),
                    ExportTime = DateTime.UtcNow,
                    LastExportSource = Strings.Get(-281453363),
                    Modules = new Dictionary<string, ModuleInfo>()
                };
                dynamic moduleContext = BuildNameMap(vbProject, hostFile);
                foreach (dynamic component in vbProject.VBComponents)
                {
                    ExportModule(component, exportPath, project, moduleContext);
                }

                string path = Path.Combine(exportPath, Strings.Get(-281342312));
                string text = JsonConvert.SerializeObject(project, Formatting.Indented);
                // The JSON is written as UTF-8 without a byte order mark.
                File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                ProcessIdentity.Save(exportPath, hostFile);
                WorkspaceExporter.PublishWorkspace(exportPath, project.HostType);
                return true;
            }
            catch (Exception creationException)
            {
                // Any exception becomes a false return, with the exception text appended to a
                // fixed prefix.
                errorMessage = Strings.Get(-281453424) + creationException.Message;
                return false;
            }
            finally
            {
                // Unlike WaitForModuleReady, this clears the flag instead of restoring its earlier
                // value.
                ComponentExporter.BackupInProgress = false;
            }
        }
    }
}
