/*
 * Finds the folder where a workbook's VBA error evidence is kept and deletes old evidence files
 * there. GetDirectory turns an explicit project path, or the workspace bound with BindWorkspace,
 * into the VBA_EXPORT_REPO/reports folder. It refuses the path if any folder on the way is a
 * reparse point. Cleanup removes files whose names match the evidence pattern and that are old
 * enough. CleanupIfDue runs it at most once a day per folder and swallows every error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace SELRIZO.Shared
{
    /// <summary>
    /// 定位工作簿导出目录中的 VBA 错误证据文件，并定期清理过期文件。
    /// </summary>
    public static class VbaErrorEvidenceStore
    {
        /// <summary>
        /// AsyncLocal makes a binding follow its own async call chain, so concurrent operations can
        /// each see a different workspace.
        /// </summary>
        private static readonly AsyncLocal<string> currentWorkspace =
            new AsyncLocal<string>();

        /// <summary>
        /// Shared by the whole process and keyed by the reports folder, ignoring case. It holds the
        /// UTC time of each folder's last successful cleanup.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> lastCleanupTimes =
            new ConcurrentDictionary<string, DateTime>(
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tested against the bare file name in Cleanup. A file counts as evidence only when one
        /// alternative matches through to the end of its name.
        /// </summary>
        private static readonly Regex evidenceFilePattern = new Regex(
            @"(?!^[1-5]\.vba$)(?:^|/)(?:[1-5]\.vba|[^/]*error[^/]*\.(?:log|txt)|debug\.log|project_debug\.json|bug_report\.txt|bug_report_[^/]+\.txt|error_stack\.log|runtime_error\.log|[0-9]{14}(?:_[^/]+)?\.reverse\.[^/.]+\.vba|[^/]+\.reverse\.[^/.]+\.runtime-tail\.vba|[^/]+\.reverse\.[^/.]+\.crash-capture\.vba|__vba_error_export(?:\.[^/]+)?(?:\.zip|/[^/]+\.vba))$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The handle puts back the value that was bound before, so nested bindings must be
        /// disposed in reverse order.
        /// </summary>
        public static IDisposable BindWorkspace(string path)
        {
            var previousPath = currentWorkspace.Value;
            currentWorkspace.Value = path;
            return new DisposableAction(() => currentWorkspace.Value = previousPath);
        }

        public static string GetDirectory(string projectPath = null)
        {
            // An explicit projectPath takes precedence over the bound workspace.
            string path = projectPath ?? currentWorkspace.Value;
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("currentVBSource 为空");
            }

            path = Path.GetFullPath(path);
            // The workspace must be a folder that directly contains vbaProject.bin.
            if (!File.Exists(Path.Combine(path, "vbaProject.bin")))
            {
                throw new InvalidOperationException("未找到当前 VBA 工作簿");
            }

            // The check walks from the path up through every ancestor. It is repeated for the
            // reports folder, which may already exist below the path.
            EnsureNoReparsePoints(path);
            string directory = Path.Combine(
                path,
                "VBA_EXPORT_REPO",
                "reports");
            EnsureNoReparsePoints(directory);
            return directory;
        }

        public static List<string> Cleanup(
            string projectPath,
            int retainDays = 7,
            bool dryRun = false)
        {
            if (retainDays < 1)
            {
                throw new ArgumentOutOfRangeException("retainDays", "保留天数不能小于 1");
            }

            string directory = GetDirectory(projectPath);
            var removed = new List<string>();
            if (!Directory.Exists(directory))
            {
                return removed;
            }

            // With retainDays = 7, a file qualifies only if both its last write time and its
            // creation time are more than 7 days before now.
            DateTime cutoff = DateTime.UtcNow.AddDays(-retainDays);
            foreach (string path in Directory.EnumerateFiles(
                         directory,
                         "*",
                         SearchOption.TopDirectoryOnly))
            {
                var info = new FileInfo(path);
                if (!evidenceFilePattern.IsMatch(info.Name)
                    || (info.Attributes & FileAttributes.ReparsePoint) != 0
                    || info.LastWriteTimeUtc >= cutoff
                    || info.CreationTimeUtc >= cutoff)
                {
                    continue;
                }

                if (!dryRun)
                {
                    try
                    {
                        // Opening with FileShare.None fails while another handle has the file
                        // open. The resulting IOException skips the file, so it is not reported as
                        // removed.
                        using (var exclusive = new FileStream(
                                   path,
                                   FileMode.Open,
                                   FileAccess.ReadWrite,
                                   FileShare.None))
                        {
                        }
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                }

                // In a dry run this lists what would have been deleted.
                removed.Add(path);
            }

            return removed;
        }

        public static void CleanupIfDue(string projectPath)
        {
            try
            {
                string directory = GetDirectory(projectPath);
                DateTime now = DateTime.UtcNow;
                DateTime lastRun;
                // The one-day throttle is tracked separately for each reports folder.
                if (lastCleanupTimes.TryGetValue(directory, out lastRun)
                    && now - lastRun < TimeSpan.FromDays(1))
                {
                    return;
                }

                Cleanup(projectPath);
                // The timestamp is recorded only after Cleanup returns normally, so a failed run
                // is tried again on the next call.
                lastCleanupTimes[directory] = now;
            }
            catch
            {
            }
        }

        private static void EnsureNoReparsePoints(string path)
        {
            for (var current = new DirectoryInfo(path);
                 current != null;
                 current = current.Parent)
            {
                if (current.Exists
                    && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("VBA_EXPORT_REPO 内部存在重解析点");
                }
            }
        }

        private sealed class DisposableAction : IDisposable
        {
            private Action action;

            public DisposableAction(Action callback)
            {
                this.action = callback;
            }

            public void Dispose()
            {
                // Exchange clears the action before running it, so the restore runs at most once
                // even if Dispose is called repeatedly or concurrently.
                Interlocked.Exchange(ref this.action, null)?.Invoke();
            }
        }
    }
}
