/*
 * Writes one component of a project, found through VbaModuleManager, to disk under a code folder:
 * most kinds as a single text file, forms by emptying and refilling a per-form folder. Export
 * checks its inputs, takes a hold through TakeHold and sets BackupInProgress, then resolves the
 * file with ResolvePath, writes it, records metadata and reports the changed relative paths
 * through NotifySync. Each failure passes a message to SetModuleName and returns false. The
 * finally block closes any notification package it opened, calls the error handler once a file
 * path was resolved, clears BackupInProgress and returns the hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal sealed partial class ComponentExporter
{
    public bool Export(string devKastname, quarerix.VbaModuleType by, string targetProjectName = null, string fullDevKastname = null, bool suppressEditorNotifications = false)
    {
        // Clears any earlier message, so a successful call leaves none behind.
        SetModuleName(null);

        // A non-blank fullDevKastname, trimmed, overrides baseDirectory; whitespace alone falls
        // back to it.
        string codeFolderPath = string.IsNullOrWhiteSpace(fullDevKastname)
            ? baseDirectory
            : fullDevKastname.Trim();
        if (string.IsNullOrEmpty(codeFolderPath))
        {
            SetModuleName("No path provided for import and no default project path set");
            return false;
        }

        if (string.IsNullOrEmpty(devKastname))
        {
            SetModuleName("Component name cannot be null or empty");
            return false;
        }

        string pathOfDevKastnameimportasfile = null;
        // The ?? operator replaces only null, so an empty targetProjectName is not swapped for
        // projectPath and is rejected by the check below.
        string devkas = targetProjectName ?? projectPath;
        DateTime outerHoldExpiry;
        // The flag and expiry from TakeHold must go back to ReturnHold in the finally block.
        bool alreadyInImportExport = TakeHold(out outerHoldExpiry);
        BackupInProgress = true;
        string abs = GetProjectKey();
        // Notifications are skipped while isBusy is set or when the caller suppresses them.
        bool sendNotifications = !isBusy && !suppressEditorNotifications;
        bool notificationPackageStarted = false;
        try
        {
            // Find the target project
            dynamic project = null;
            if (string.IsNullOrEmpty(devkas))
            {
                SetModuleName("No target project specified");
                return false;
            }

            project = new quarerix.VbaModuleManager(application).FindProjectByPath(devkas);
            if (project == null)
            {
                SetModuleName("Project not found: " + devkas);
                return false;
            }

            // Find target component
            dynamic projectc = null;
            // The first component whose Name equals devKastname is used.
            foreach (var p in project.VBComponents)
            {
                if (p.Name == devKastname)
                {
                    projectc = p;
                    break;
                }
            }
            if (projectc == null)
            {
                SetModuleName("Component not found in project: " + devKastname);
                return false;
            }

            pathOfDevKastnameimportasfile = ResolvePath(projectc, codeFolderPath);
            if (string.IsNullOrEmpty(pathOfDevKastnameimportasfile))
            {
                SetModuleName("Could not determine the file for '" + devKastname + "'");
                return false;
            }

            // The type number chooses the destination, and any value other than 1, 2, 3 or 100 is
            // rejected. For example, type 3 with name Form1 gives codeFolderPath/frm/Form1. Only
            // type 3 writes into this path; the others use it only for this check.
            int componentType = (int)projectc.Type;
            string absolutePath = null;
            switch (componentType)
            {
                case 1:
                    absolutePath = Path.Combine(codeFolderPath, "src");
                    break;
                case 2:
                    absolutePath = Path.Combine(codeFolderPath, "cls");
                    break;
                case 3:
                    absolutePath = Path.Combine(codeFolderPath, "frm", devKastname);
                    break;
                case 100:
                    absolutePath = Path.Combine(codeFolderPath, "modules.variables");
                    break;
            }
            if (string.IsNullOrEmpty(absolutePath))
            {
                SetModuleName("File '" + devKastname + "' has an unsupported component type");
                return false;
            }

            GetMessageHandler()?.Invoke(devKastname, pathOfDevKastnameimportasfile);

            // The flag records whether PackageStart was sent, so the finally block sends
            // PackageEnd only in that case.
            if (sendNotifications && EvaluateActiveCheck() && !string.IsNullOrEmpty(abs))
            {
                GetChangeHandler()?.Invoke(SyncMessage.PackageStart(abs));
                notificationPackageStarted = true;
            }

            // Handle frm folder export
            if (componentType == 3)
            {
                // Clear folder first
                if (Directory.Exists(absolutePath))
                {
                    // Only files at the top level are deleted, so files left from an earlier
                    // export are removed before the form is exported again.
                    foreach (string file in Directory.GetFiles(absolutePath))
                        File.Delete(file);
                }
                Directory.CreateDirectory(absolutePath);
                ComDeployer.ExportForm(projectc, absolutePath, true);
            }
            else
            {
                // Export file
                Directory.CreateDirectory(Path.GetDirectoryName(pathOfDevKastnameimportasfile));

                dynamic codeModule = projectc.CodeModule;
                // Lines[1, CountOfLines] returns the whole module, and a module with no lines is
                // written as an empty file.
                dynamic code = codeModule.CountOfLines > 0 ? codeModule.Lines[1, codeModule.CountOfLines] : string.Empty;
                // UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(pathOfDevKastnameimportasfile, code, new System.Text.UTF8Encoding(false));
                File.SetLastWriteTime(pathOfDevKastnameimportasfile, DateTime.Now);
            }

            // A failure while writing metadata is ignored, so the export still returns true.
            try
            {
                WriteMetadata(projectc, pathOfDevKastnameimportasfile, codeFolderPath);
            }
            catch (Exception)
            {
            }

            if (sendNotifications)
            {
                // modules.index is always reported together with the component's own file.
                List<string> changedFiles = new List<string>
                {
                    ToRelativePath(pathOfDevKastnameimportasfile, codeFolderPath),
                    "modules.index"
                };
                List<string> changedFolders = null;
                // For forms, the folder and any .frm, .frx and .json files that exist in it are
                // reported as well.
                if (componentType == 3)
                {
                    changedFolders = new List<string> { ToRelativePath(absolutePath, codeFolderPath) };

                    string formFile = Path.Combine(absolutePath, devKastname + ".frm");
                    if (File.Exists(formFile))
                        changedFiles.Add(ToRelativePath(formFile, codeFolderPath));

                    string formBinaryFile = Path.Combine(absolutePath, devKastname + ".frx");
                    if (File.Exists(formBinaryFile))
                        changedFiles.Add(ToRelativePath(formBinaryFile, codeFolderPath));

                    string formLayoutFile = Path.Combine(absolutePath, devKastname + ".json");
                    if (File.Exists(formLayoutFile))
                        changedFiles.Add(ToRelativePath(formLayoutFile, codeFolderPath));
                }
                NotifySync(changedFiles, changedFolders);
            }

            return true;
        }
        catch (Exception ex)
        {
            // The finally block still runs after this return.
            SetModuleName("Import failed: " + ex.Message);
            return false;
        }
        finally
        {
            if (notificationPackageStarted)
            {
                GetChangeHandler()?.Invoke(SyncMessage.PackageEnd(abs));
            }

            // This handler runs on success and on failure, once a file path has been resolved.
            if (!string.IsNullOrEmpty(pathOfDevKastnameimportasfile))
            {
                GetErrorHandler()?.Invoke(devKastname, pathOfDevKastnameimportasfile);
            }

            BackupInProgress = false;
            ReturnHold(alreadyInImportExport, outerHoldExpiry);
        }
    }
}
