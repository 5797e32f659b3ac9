/*
 * Backs up a project folder and then refills it with freshly written project components.
 * CreateBackup first zips the folder's current contents into a timestamped archive through
 * ZipProject, then deletes the folder's files and most of its subfolders, and finally asks a
 * VbaModuleManager, through the reflection helper InvokeByName, to write the project into the
 * folder. The static BackupInProgress flag and the hold taken with TakeHold last only for the
 * duration of the call. Failures are reported by returning false and leaving a message through
 * SetModuleName.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using quarerix;

internal sealed partial class ComponentExporter
{
    public bool CreateBackup(string projectFile, string targetDirectory)
    {
        // A null message is set first, so a successful run leaves no message from an earlier
        // failure behind.
        this.SetModuleName(null);
        // A null or whitespace-only target falls back to baseDirectory. Any other target is
        // trimmed before use.
        string folder = string.IsNullOrWhiteSpace(targetDirectory) ? this.baseDirectory : targetDirectory.Trim();
        if (string.IsNullOrEmpty(folder))
        {
            this.SetModuleName(Strings.dkd(-281385237));
            return false;
        }
        // Only a null projectFile falls back to projectPath. An empty string is kept and is
        // rejected by the check below.
        string path = projectFile ?? this.projectPath;
        DateTime outerHoldExpiry;
        // The returned flag and expiry are handed to ReturnHold in the finally block, so they
        // reach it on every exit path.
        bool wasHolding = this.TakeHold(out outerHoldExpiry);
        ComponentExporter.BackupInProgress = true;
        try
        {
            object project = null;
            if (!string.IsNullOrEmpty(path))
            {
                project = new VbaModuleManager(this.application).FindProjectByPath(path);
                if (project == null)
                {
                    this.SetModuleName(Strings.dkd(-281385302) + path);
                    return false;
                }
            }
            else
            {
                this.SetModuleName(Strings.dkd(-281385347));
                return false;
            }
            if (project == null)
            {
                this.SetModuleName(Strings.dkd(-281385412));
                return false;
            }
            // When the check below is true, the InvalidOperationException is caught by the catch
            // block. That block replaces the message set just before the throw with one built from
            // the exception's message.
            object projectLocation = ComponentExporter.InvokeByName(typeof(PathResolver), null, Strings.dkd(-281385441), project);
            if ((bool)ComponentExporter.InvokeByName(typeof(string), null, Strings.dkd(-281409775), projectLocation))
            {
                this.SetModuleName(Strings.dkd(-281385470));
                throw new InvalidOperationException(Strings.dkd(-281386543));
            }
            if (Directory.Exists(folder))
            {
                // The backup is taken before anything below is deleted, and ZipProject passes
                // its errors on, so the cleanup is skipped when no archive could be written.
                ComponentExporter.ZipProject(folder, string.IsNullOrEmpty(targetDirectory) ? this.backupRoot : folder);
                string[] directories = Directory.GetDirectories(folder);
                foreach (string text in directories)
                {
                    string fileName = Path.GetFileName(text);
                    // Subfolders whose names start with the prefix, and the one named like the
                    // archive folder, are kept so that stored backups survive the cleanup.
                    bool flag = !fileName.StartsWith(Strings.dkd(-281341237)) && !fileName.Equals(Strings.dkd(-281400347), StringComparison.OrdinalIgnoreCase);
                    if (flag)
                    {
                        Directory.Delete(text, true);
                    }
                }

                // Unlike subfolders, every top-level file is deleted.
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }
            else
            {
                // A newly created folder holds nothing to back up, so no archive is written.
                Directory.CreateDirectory(folder);
            }

            VbaModuleManager manager = new VbaModuleManager(this.application);
            // If the invoked member returns null, the unboxing cast throws, and the catch block
            // turns that into a false result.
            object imported = ComponentExporter.InvokeByName(typeof(VbaModuleManager), manager, Strings.dkd(-281386580), project, folder);
            bool succeeded = (bool)imported;
            if (!succeeded)
            {
                this.SetModuleName(Strings.dkd(-281386605));
            }

            return succeeded;
        }
        catch (Exception ex)
        {
            this.SetModuleName(Strings.dkd(-281386702) + ex.Message);
            return false;
        }
        finally
        {
            ComponentExporter.BackupInProgress = false;
            this.ReturnHold(wasHolding, outerHoldExpiry);
        }
    }

    /// <summary>
    /// A null target selects static members and any other target selects instance members.
    /// Non-public members are included.
    /// </summary>
    private static object InvokeByName(Type type, object target, string memberName, params object[] arguments)
    {
        BindingFlags flags = BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | (target == null ? BindingFlags.Static : BindingFlags.Instance);
        try
        {
            return type.InvokeMember(memberName, flags, null, target, arguments);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Callers receive the invoked member's own exception with its original stack trace,
            // not the reflection wrapper.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    private static void ZipProject(string sourceDirectory, string backupBase)
    {
        // Without a backupBase, the archive folder is created inside sourceDirectory itself.
        string text = (!string.IsNullOrEmpty(backupBase) ? Path.Combine(backupBase, Strings.dkd(-281400347)) : Path.Combine(sourceDirectory, Strings.dkd(-281400347)));
        if (!Directory.Exists(text))
        {
            Directory.CreateDirectory(text);
        }

        // If only excluded entries are present, the method returns before writing an archive or
        // pruning.
        bool flag = false;
        string[] fileSystemEntries = Directory.GetFileSystemEntries(sourceDirectory);
        foreach (string path in fileSystemEntries)
        {
            string fileName = Path.GetFileName(path);
            bool flag2 = !fileName.Equals(Strings.dkd(-281400347), StringComparison.OrdinalIgnoreCase) && !fileName.StartsWith(Strings.dkd(-281341237));
            if (flag2)
            {
                flag = true;
                break;
            }
        }

        if (!flag)
        {
            return;
        }

        // The archive name is a fixed prefix, the local time in the given format, and a fixed
        // suffix.
        string text2 = DateTime.Now.ToString(Strings.dkd(-281386707));
        string path2 = Path.Combine(text, Strings.dkd(-281386745) + text2 + Strings.dkd(-281386743));

        // Create mode fails if a file with this name already exists, such as two backups
        // within the timestamp's resolution; the error then passes to the caller.
        using (ZipArchive zipArchive = ZipFile.Open(path2, ZipArchiveMode.Create))
        {
            ComponentExporter.AddDirectoryToZip(zipArchive, sourceDirectory, sourceDirectory);
        }

        ComponentExporter.PruneOldBackups(text, 10);
    }

    /// <summary>
    /// rootDirectory stays fixed through the recursion. With root C:\p, the file C:\p\src\a.bas
    /// becomes the entry src\a.bas.
    /// </summary>
    private static void AddDirectoryToZip(ZipArchive archive, string directory, string rootDirectory)
    {
        string[] files = Directory.GetFiles(directory);
        foreach (string text in files)
        {
            // Entry names are relative to rootDirectory; any separators following it are
            // trimmed.
            string entryName = text.Substring(rootDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            archive.CreateEntryFromFile(text, entryName, CompressionLevel.Fastest);
        }

        string[] directories = Directory.GetDirectories(directory);
        foreach (string path in directories)
        {
            string fileName = Path.GetFileName(path);
            // The exclusions apply at every depth, so an archive folder inside the source is never
            // packed into the archive being written there.
            bool flag = !fileName.Equals(Strings.dkd(-281400347), StringComparison.OrdinalIgnoreCase) && !fileName.StartsWith(Strings.dkd(-281341237));
            if (flag)
            {
                ComponentExporter.AddDirectoryToZip(archive, path, rootDirectory);
            }
        }
    }

    /// <summary>
    /// Errors are swallowed, both when listing and for each file. A file that cannot be deleted
    /// stays and the loop moves on, so pruning never fails a backup.
    /// </summary>
    private static void PruneOldBackups(string backupDirectory, int keepCount)
    {
        try
        {
            string[] files = Directory.GetFiles(backupDirectory, Strings.dkd(-281386756));
            // Paths are sorted in descending string order, and everything after the first
            // keepCount is deleted. For example, with 12 matches the last 2 in that order go. The
            // newest files are the ones kept only when the timestamp text sorts chronologically.
            string[] array = files.OrderByDescending(file => file).Skip(keepCount).ToArray();
            string[] array2 = array;
            foreach (string path in array2)
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }
}
