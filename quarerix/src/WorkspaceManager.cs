using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using quarerix.UserConfig;

/// <summary>
/// The workspace root (the settings' WorkspaceRootPath) and the per-document folders under it:
/// choosing a root when none is set, naming a document's folder, checking a folder can be written,
/// and moving the folders when the root changes.
/// </summary>
internal static class WorkspaceManager
{
    private const string RootFolderName = "VBA_WORKSPACES";

    private const string ConflictLogName = "migration-conflicts.log";

    /// <summary>The result of <see cref="MigrateWorkspaces"/>: folders moved, empty folders removed,
    /// name conflicts (moved under a suffixed name), and the files the conflicts were logged to.</summary>
    internal sealed class MigrationResult
    {
        public int FirstIndex;

        public int SecondIndex;

        public int ThirdIndex;

        public List<string> Tags = new List<string>();
    }

    public static string GetWorkspaceRoot()
    {
        string root = AppSettings.Instance.WorkspaceRootPath;
        return string.IsNullOrWhiteSpace(root) ? ChooseWorkspaceLocation() : root;
    }

    /// <summary>
    /// On Windows the fixed drive with the most free space that can be written, preferring drives
    /// other than the system drive; elsewhere (and as the last resort) the user's local
    /// application data folder.
    /// </summary>
    public static string ChooseWorkspaceLocation()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            string systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            var drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .OrderBy(d => string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(d => d.AvailableFreeSpace);
            foreach (DriveInfo drive in drives)
            {
                string candidate = Path.Combine(drive.RootDirectory.FullName, RootFolderName);
                try
                {
                    VerifyWritableDirectory(candidate, true);
                    return candidate;
                }
                catch (Exception)
                {
                }
            }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RootFolderName);
    }

    /// <summary>A document's folder name under the root: its file name (dots as underscores) and a
    /// short hash of its full path, so two documents of one name in different folders differ.</summary>
    public static string BuildFolderName(string documentPath)
    {
        string name = Path.GetFileName(documentPath).Replace('.', '_');
        string key = Path.GetFullPath(documentPath).ToLowerInvariant();
        using (SHA1 sha = SHA1.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            return name + "_" + BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    /// <summary>Whether both paths lie inside the workspace root.</summary>
    public static bool IsSameWorkspace(string first, string second)
    {
        string root = GetWorkspaceRoot();
        return IsUnder(first, root) && IsUnder(second, root);
    }

    /// <summary>Throws when the folder (created first when asked) cannot be written. Without
    /// create, a folder not made yet (a workbook's first export) is checked at its nearest existing
    /// parent, where the export will create it.</summary>
    public static void VerifyWritableDirectory(string path, bool create)
    {
        if (create)
        {
            Directory.CreateDirectory(path);
        }
        else if (!Directory.Exists(path))
        {
            string parent = Path.GetDirectoryName(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(parent) || File.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }
            VerifyWritableDirectory(parent, false);
            return;
        }
        string probe = Path.Combine(path, "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(probe, string.Empty);
        File.Delete(probe);
    }

    /// <summary>
    /// Moves every folder under the old root to the new root. Empty folders are deleted instead; a
    /// name already taken under the new root gets a numbered suffix, and each such conflict is
    /// appended to a log file in the new root.
    /// </summary>
    public static MigrationResult MigrateWorkspaces(string oldRoot, string newRoot)
    {
        var result = new MigrationResult();
        if (string.IsNullOrWhiteSpace(oldRoot) || string.IsNullOrWhiteSpace(newRoot) || !Directory.Exists(oldRoot)
            || string.Equals(Path.GetFullPath(oldRoot).TrimEnd('\\', '/'), Path.GetFullPath(newRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }
        Directory.CreateDirectory(newRoot);
        foreach (string folder in Directory.GetDirectories(oldRoot))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                    result.SecondIndex++;
                    continue;
                }
                string name = Path.GetFileName(folder);
                string target = Path.Combine(newRoot, name);
                if (Directory.Exists(target) || File.Exists(target))
                {
                    int number = 1;
                    while (Directory.Exists(target + "_" + number) || File.Exists(target + "_" + number))
                    {
                        number++;
                    }
                    target = target + "_" + number;
                    result.ThirdIndex++;
                    string log = Path.Combine(newRoot, ConflictLogName);
                    File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + folder + "\t->\t" + target + Environment.NewLine, new UTF8Encoding(false));
                    if (!result.Tags.Contains(log))
                    {
                        result.Tags.Add(log);
                    }
                }
                Directory.Move(folder, target);
                result.FirstIndex++;
            }
            catch (Exception)
            {
            }
        }
        return result;
    }

    private static bool IsUnder(string path, string root)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root))
        {
            return false;
        }
        try
        {
            string full = Path.GetFullPath(path);
            string prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Prepares a workspace folder after an export. The workspace's support files (editor settings and
/// scripts) come from templates this repository does not hold, so only the folder itself is made
/// ready here; a missing support file is reported by the caller's check.
/// </summary>
internal static class WorkspaceExporter
{
    public static bool ExportWorkspace(string folder, string hostKind, out string error, bool overwrite)
    {
        error = null;
        try
        {
            WorkspaceManager.VerifyWritableDirectory(folder, true);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static void PublishWorkspace(string folder, string hostKind)
    {
        string error;
        if (!ExportWorkspace(folder, hostKind, out error, false))
        {
            MessageSinks.Instance.WriteInfo(error);
        }
    }
}

/// <summary>Where the module manager's progress notes go: the add-in's log.</summary>
internal sealed class MessageSinks
{
    public static readonly MessageSinks Instance = new MessageSinks();

    public void WriteInfo(string message) => LogWriter.WriteLog(message);
}
