using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Extensibility;
using quarerix.UserConfig;

namespace quarerix
{
    // The editor lookup's own steps (Connect.InstallSearch.cs): where the editor's command is saved, how an
    // install folder is recognised and completed to the command path, the quiet PATH search and
    // the shortcut item's target.
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>The editor's executable that marks an install folder.</summary>
        private const string EditorExecutableName = "Trae.exe";

        /// <summary>The saved command path (the TraeCmdPath setting); null when none is saved.</summary>
        private string LoadTraePath()
        {
            string saved = AppSettings.Instance.TraeCmdPath;
            return string.IsNullOrWhiteSpace(saved) ? null : saved.Trim();
        }

        /// <summary>Saves the command path in the settings file, so the next lookup finds it
        /// first.</summary>
        private void SaveTraePath(string path)
        {
            AppSettings.Instance.TraeCmdPath = path;
            AppSettings.Instance.Save();
        }

        /// <summary>Whether folder is an install folder: it holds the editor's executable.</summary>
        private bool HasTraeExecutable(string folder)
        {
            return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, EditorExecutableName));
        }

        /// <summary>
        /// The command path inside the install folder installDir (the layout IsValidInstallPath
        /// accepts), when installDir holds the editor and the command is there; otherwise null.
        /// Each step is written to sb.
        /// </summary>
        private string EnsureTraeInstalled(string installDir, StringBuilder sb)
        {
            if (!HasTraeExecutable(installDir))
            {
                sb.AppendLine("No " + EditorExecutableName + " in " + installDir);
                return null;
            }
            string command = Path.Combine(installDir, StringTable.dkd(-281408558), StringTable.dkd(-281408541));
            if (!IsValidInstallPath(command))
            {
                sb.AppendLine("No editor command at " + command);
                return null;
            }
            sb.AppendLine("Editor command: " + command);
            return command;
        }

        /// <summary>
        /// The quiet PATH step of GetInstallPath: the first PATH folder that holds the command in a
        /// valid install layout, or whose install folder (the folder itself, or its parent when the
        /// folder has the command folder's name) can be completed to one; null when none.
        /// </summary>
        private string FindCommandInPathVariable()
        {
            string pathVariable = Environment.GetEnvironmentVariable(StringTable.dkd(-281399279));
            if (string.IsNullOrEmpty(pathVariable))
            {
                return null;
            }
            foreach (string entry in pathVariable.Split(Path.PathSeparator))
            {
                string folder = entry.Trim();
                if (folder.Length == 0)
                {
                    continue;
                }
                try
                {
                    string candidate = Path.Combine(folder, StringTable.dkd(-281408541));
                    if (IsValidInstallPath(candidate))
                    {
                        return candidate;
                    }
                    string installDir = HasTraeExecutable(folder) ? folder : null;
                    if (installDir == null && string.Equals(Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)), StringTable.dkd(-281408558), StringComparison.OrdinalIgnoreCase))
                    {
                        installDir = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                    }
                    string found = installDir == null ? null : EnsureTraeInstalled(installDir, new StringBuilder());
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch (ArgumentException)
                {
                    // A PATH entry with characters a path may not hold is skipped.
                }
            }
            return null;
        }

        /// <summary>
        /// The target path of a shell item that ReadPathViaCom found for a shortcut: the link's
        /// target when the item is a link, else the item's own path.
        /// </summary>
        private string ResolveFromComObject(object item)
        {
            dynamic shellItem = item;
            if ((bool)shellItem.IsLink)
            {
                return (string)shellItem.GetLink.Path;
            }
            return (string)shellItem.Path;
        }

        /// <summary>
        /// Lets the user pick the editor's command or executable when the lookup found none; the
        /// pick is saved for the next lookup. Null when the dialog is cancelled.
        /// </summary>
        private string BrowseForTraePath()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 Trae 命令";
                dialog.Filter = "Trae (trae.cmd;Trae.exe)|trae.cmd;Trae.exe|所有文件 (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                SaveTraePath(dialog.FileName);
                return dialog.FileName;
            }
        }
    }
}
