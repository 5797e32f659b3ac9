/*
 * Exports a VBA editor workspace into a project folder and checks the result, makes a project the
 * active one for the bridge and host, and offers clipboard and removal-confirmation helpers.
 * TryInstallAddinFiles runs the export for the project's host kind and then checks a fixed list of
 * relative files, plus one file picked by host kind, under the folder. TryRegisterModule checks
 * its inputs, derives a name and hash, and stores them in the shared fields SavedResult,
 * HostProjectPath and projectPath. It then updates Bridge and, once initialized, Host. Both Try
 * methods report failure by returning false with a message in error instead of throwing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Vbe.Interop;
using Extensibility;
namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Returns false with error set when folder fails IsProjectFolder, when export fails, when
        /// any checked file is missing or empty, or when an exception escapes; error stays null on
        /// success.
        /// </summary>
        private bool TryInstallAddinFiles(dynamic project, string folder, out string error)
        {
            error = null;
            if (! IsProjectFolder(folder))
            {
                error = Strings.Get(-281284738) + folder;
                return false;
            }
            try
            {
                string projectName = GetProjectName(project);
                // hostKind is used twice: by the export, and to pick the one host-specific file
                // added to the checklist below.
                string hostKind = GetHostKind(project, projectName);
                LogWriter.WriteLog(Strings.Get(-281284823) + folder + Strings.Get(-281284914) + hostKind);
                // The file checks below run only after the export reports success, so a failed
                // export returns its own message and never reaches them.
                if (! WorkspaceExporter.ExportWorkspace(folder, hostKind, out string exportError, false))
                {
                    error = Strings.Get(-281284932) + exportError;
                    return false;
                }
                // Relative paths, each later combined with folder, that must exist after the
                // export; they nest up to several directories deep.
                List<string> list = new List<string>
                {
                    Strings.Get(-281337400),
                    Strings.Get(-281342312),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281284961), Strings.Get(-281284989)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281284998)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281337711)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281337815)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281337570), Strings.Get(-281285038)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281337832), Strings.Get(-281285056)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281337832), Strings.Get(-281285057)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281337832), Strings.Get(-281285099)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281337832), Strings.Get(-281286156)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281337832), Strings.Get(-281286162)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281313014), Strings.Get(-281286201)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281313014), Strings.Get(-281286221)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281313014), Strings.Get(-281286231)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281313014), Strings.Get(-281286269)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281312980), Strings.Get(-281286299), Strings.Get(-281286313)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281286323)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281337542), Strings.Get(-281286362)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281336925), Strings.Get(-281336985)),
                    Path.Combine(Strings.Get(-281337360), Strings.Get(-281336925), Strings.Get(-281336937)),
                    Path.Combine(Strings.Get(-281337388), Strings.Get(-281284961), Strings.Get(-281284989)),
                    Path.Combine(Strings.Get(-281337384), Strings.Get(-281337400)),
                    Path.Combine(Strings.Get(-281337374), Strings.Get(-281286375))
                };
                // Fifteen more file names, each placed under the same top directory as most
                // entries above.
                list.AddRange(new string[15]
                {
                    Strings.Get(-281286405), Strings.Get(-281286442), Strings.Get(-281286462), Strings.Get(-281286465), Strings.Get(-281286485), Strings.Get(-281286521), Strings.Get(-281286544), Strings.Get(-281286547), Strings.Get(-281286587), Strings.Get(-281286594),
                    Strings.Get(-281286640), Strings.Get(-281285646), Strings.Get(-281285680), Strings.Get(-281285710), Strings.Get(-281285739)
                }.Select((string b) => Path.Combine(Strings.Get(-281337360), b)));
                string item = null;
                // A null host kind becomes empty, and trimming plus lower-casing make the match
                // ignore case and padding, so an upper-case value with spaces around it takes the
                // same branch as its lower-case form.
                string normalizedKind = (hostKind ?? string.Empty).Trim().ToLowerInvariant();
                if (normalizedKind == Strings.Get(-281305183))
                {
                    item = Strings.Get(-281285773);
                }
                else if (normalizedKind == Strings.Get(-281296684))
                {
                    item = Strings.Get(-281285804);
                }
                else if (normalizedKind == Strings.Get(-281296665))
                {
                    item = Strings.Get(-281285816);
                }
                else if (normalizedKind == Strings.Get(-281296677))
                {
                    item = Strings.Get(-281285841);
                }
                else if (normalizedKind == Strings.Get(-281285747))
                {
                    item = Strings.Get(-281285887);
                }
                // When no branch matched, item stays null and no host-specific file is required.
                if (! string.IsNullOrEmpty(item))
                {
                    list.Add(Path.Combine(Strings.Get(-281337360), Strings.Get(-281284961), item));
                }
                List<string> list2 = new List<string>();
                // Every failing path is collected instead of stopping at the first, so the message
                // lists all of them at once.
                foreach (string item2 in list)
                {
                    string path = Path.Combine(folder, item2);
                    try
                    {
                        // A zero-length file counts as missing, so an export that wrote an empty
                        // file still fails the check.
                        if (! File.Exists(path) || new FileInfo(path).Length <= 0)
                        {
                            list2.Add(item2);
                        }
                    }
                    catch
                    {
                        // If checking a file throws, for example on a bad path or denied access,
                        // that file is reported as missing and the loop goes on.
                        list2.Add(item2);
                    }
                }
                if (list2.Count > 0)
                {
                    // The error text and the log entry each join the same failing paths, using
                    // separators fetched by different keys.
                    error = Strings.Get(-281285916) + string.Join(Strings.Get(-281343554), list2);
                    LogWriter.WriteLog(Strings.Get(-281285963) + string.Join(Strings.Get(-281341371), list2));
                    return false;
                }
                LogWriter.WriteLog(Strings.Get(-281286012) + folder);
                return true;
            }
            catch (Exception ex)
            {
                // The outer catch covers errors from name lookup, export and list building, and
                // turns them into a false return with the exception message.
                error = ex.Message;
                LogWriter.WriteLog(string.Format(Strings.Get(-281286065), ex));
                return false;
            }
        }

        /// <summary>
        /// Every check throws inside the try, and the catch turns it into a false return with error
        /// set to the exception message and a log entry naming source and folder.
        /// </summary>
        private bool TryRegisterModule(dynamic project, string folder, string source, out string error)
        {
            error = null;
            try
            {
                if (project == null)
                {
                    throw new InvalidOperationException(Strings.Get(-281286136));
                }
                if (! IsProjectFolder(folder))
                {
                    throw new InvalidOperationException(Strings.Get(-281306175) + folder);
                }
                // moduleManager is created from vbe on first use and kept, so later calls such as
                // ConfirmRemoveModule can reuse it.
                if (moduleManager == null)
                {
                    moduleManager = new VbaModuleManager(vbe);
                }
                string projectName = GetProjectName(project);
                // The untrimmed name is kept if TrimAfterKnownExtension returns null.
                projectName = PathResolver.TrimAfterKnownExtension(projectName) ?? projectName;
                if (string.IsNullOrWhiteSpace(projectName))
                {
                    throw new InvalidOperationException(Strings.Get(-281405992));
                }
                string hostKind = GetHostKind(project, projectName);
                // The hash is computed from the trimmed name, and a blank hash stops the call
                // before any shared field is assigned.
                string hash = WebSocketBridge.ComputeHash(projectName);
                if (string.IsNullOrWhiteSpace(hash))
                {
                    throw new InvalidOperationException(Strings.Get(-281406062));
                }
                // The shared fields are assigned before Bridge and Host are contacted, so a later
                // failure returns false but leaves them holding the new project.
                EnsureStarted();
                SavedResult = project;
                HostProjectPath = hash;
                projectPath = projectName;
                // Bridge is optional; when present it gets the folder and name, and monitoring
                // starts only if it is not already running.
                if (Bridge != null)
                {
                    Bridge.SetProjectInfo(folder, projectName);
                    if (! Bridge.IsRunning())
                    {
                        Bridge.StartMonitoring();
                    }
                }
                // Host steps run only when isInitialized; otherwise they are skipped and
                // registration can still succeed.
                if (isInitialized)
                {
                    if (Host == null)
                    {
                        throw new InvalidOperationException(Strings.Get(-281406107));
                    }
                    // WaitForHostReady is called with 3000 only when the host is not already ready
                    // to send.
                    if (! Host.IsReadyToSend() && ! WaitForHostReady(3000))
                    {
                        throw new InvalidOperationException(Strings.Get(-281406140));
                    }
                    if (! Host.SetActiveProject(projectName, hash, IsOverlayPinEnabled(), folder))
                    {
                        throw new InvalidOperationException(Strings.Get(-281406171));
                    }
                }
                // The install is recorded only after every check and host call above has
                // succeeded.
                InstallRecorder.Record(folder, projectName, hostKind, hash, source);
                LogWriter.WriteLog(Strings.Get(-281406198) + source + Strings.Get(-281406245) + folder + Strings.Get(-281406282) + projectName + Strings.Get(-281406280) + hash);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                LogWriter.WriteLog(string.Format(Strings.Get(-281406313), source, folder, ex));
                return false;
            }
        }

        /// <summary>
        /// Returns false without touching the clipboard for null, empty or whitespace text, and
        /// also when Clipboard.SetText throws.
        /// </summary>
        private static bool TryCopyToClipboard(string text, string label)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A failed or missing name lookup is ignored, so the dialog still appears with the generic
        /// message; No is the default button, so pressing Enter declines, and only Yes returns
        /// true.
        /// </summary>
        private bool ConfirmRemoveModule(dynamic component)
        {
            string name = null;
            try
            {
                name = moduleManager?.GetComponentName(component);
            }
            catch (Exception)
            {
            }
            DialogResult dialogResult = MessageBox.Show(string.IsNullOrWhiteSpace(name) ? Strings.Get(-281405535) : (Strings.Get(-281406417) + name + Strings.Get(-281405496)), Strings.Get(-281405622), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            return dialogResult == DialogResult.Yes;
        }
    }
}
