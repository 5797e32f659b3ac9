using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Extensibility;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        #region 编辑器类型和版本查找

        private static readonly string[] SpreadsheetExtensions = { "", "", "", "", "", "", "" };

        private static readonly string[] PresentationExtensions = { "", "", "", "", "", "", "", "" };

        private static readonly string[] WordProcessorExtensions = { "", "", "", "", "", "", "", "", "" };

        private static object FindItemByName(object application, string userVersion)
        {
            // 校验入参合法性，避免空值导致后续操作出错
            if (application == null || string.IsNullOrEmpty(userVersion))
            {
                return null;
            }

            string safeUserVersion;
            try
            {
                // Both the requested name and each project's Description are trimmed the same way
                // before comparing; if trimming throws, the raw text is used so a match can still
                // be found.
                safeUserVersion = PathResolver.TrimAfterKnownExtension(userVersion);
            }
            catch
            {
                safeUserVersion = userVersion;
            }

            try
            {
                object collection = application.GetType().InvokeMember(
                    "VBProjects",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    application,
                    null);

                int count = (int)collection.GetType().InvokeMember(
                    "Count",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    collection,
                    null);

                // The project collection is indexed from 1, so the loop runs 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    object item = null;
                    // A project that cannot be read is skipped rather than ending the search.
                    try
                    {
                        item = collection.GetType().InvokeMember(
                            "Item",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            collection,
                            new object[] { i });
                    }
                    catch
                    {
                    }

                    if (item != null)
                    {
                        // 安全获取Description属性值
                        string desc = null;
                        try
                        {
                            desc = item.GetType().InvokeMember(
                                "Description",
                                System.Reflection.BindingFlags.GetProperty,
                                null,
                                item,
                                null) as string;
                        }
                        catch
                        {
                        }

                        if (!string.IsNullOrEmpty(desc))
                        {
                            string safeDesc;
                            try
                            {
                                safeDesc = PathResolver.TrimAfterKnownExtension(desc);
                            }
                            catch
                            {
                                safeDesc = desc;
                            }

                            // 忽略大小写比较
                            if (string.Equals(safeDesc, safeUserVersion, StringComparison.OrdinalIgnoreCase))
                            {
                                // The first project whose trimmed Description matches, ignoring
                                // case, is returned; later duplicates are never reached.
                                return item;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Null means no match, bad input, or a failure reading the collection; callers cannot
            // tell these apart.
            return null;
        }

        private static object FindEnumerableItemByName(object application, string userVersion)
        {
            if (application == null || string.IsNullOrEmpty(userVersion))
            {
                return null;
            }

            try
            {
                object collection = application.GetType().InvokeMember(
                    "VBProjects",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    application,
                    null);

                if (collection == null)
                {
                    return null;
                }

                // This variant enumerates the collection instead of indexing it and matches either
                // an equivalent path or the same file name, so a Description holding a full path
                // can still match a bare name.
                foreach (object item in (System.Collections.IEnumerable)collection)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // An error on one project is swallowed and the loop moves on to the next.
                    try
                    {
                        string desc = item.GetType().InvokeMember(
                            "Description",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            item,
                            null) as string;

                        if (string.IsNullOrEmpty(desc))
                        {
                            continue;
                        }

                        if (PathResolver.ArePathsEquivalent(desc, userVersion) ||
                            PathResolver.AreSameFileName(desc, userVersion))
                        {
                            return item;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        #endregion

        private static bool IsSpreadsheetExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            // Input is lower-cased before lookup, so the table entries must be stored in lower
            // case to match.
            return Array.IndexOf(SpreadsheetExtensions, extension.ToLowerInvariant()) >= 0;
        }

        private static bool IsPresentationExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            return Array.IndexOf(PresentationExtensions, extension.ToLowerInvariant()) >= 0;
        }

        private static bool IsWordProcessorExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            return Array.IndexOf(WordProcessorExtensions, extension.ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Each invalid character becomes one underscore, so the result keeps the input length;
        /// null or empty input is returned as given.
        /// </summary>
        private static string ReplaceInvalidFileNameChars(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            StringBuilder builder = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                if (invalidChars.Contains(c))
                {
                    builder.Append('_');
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        private static string GetUniqueFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // A path that does not exist yet is returned unchanged, so a caller gets a numbered
            // name only on a clash.
            if (!File.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // Candidates are numbered 1 to 999 and the first unused one wins; if all are taken,
            // the original, existing path is returned and the caller may still collide with it.
            for (int i = 1; i < 1000; i++)
            {
                string candidate = Path.Combine(directory, string.Format("", name, i, extension));
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return path;
        }

        private static void CopyFileTo(string sourcePath, string destinationPath, bool overwrite)
        {
            // The target is deleted first because CreateNew refuses to replace a file; if the copy
            // then fails, the old target is already gone.
            if (overwrite && File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            // The source is opened with ReadWrite sharing so a workbook or document still held
            // open by the host can be read; the destination uses CreateNew, so without overwrite
            // an existing target makes the copy fail with an IOException.
            using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(destination);
            }
        }

        private static void CopyFileWithRetry(string sourcePath, string destinationPath, bool overwrite, string operationName)
        {
            // Each entry is the wait before that attempt; index 0 is never slept on, so the first
            // copy runs at once and a slow environment gets seven tries instead of four.
            int[] delays = PlatformInfo.IsSlowEnvironment()
                ? new int[] { 0, 250, 500, 1000, 1500, 2500, 3500 }
                : new int[] { 0, 100, 250, 500 };
            IOException lastError = null;
            for (int attempt = 0; attempt < delays.Length; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(delays[attempt]);
                    try
                    {
                        // Pumping messages between attempts keeps the host UI responsive while
                        // waiting for another process to release the file; a failure here must not
                        // stop the retry loop.
                        Application.DoEvents();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    CopyFileTo(sourcePath, destinationPath, overwrite);
                    return;
                }
                catch (IOException ex)
                {
                    lastError = ex;
                }
            }

            // Only IOException is retried; any other exception from the copy leaves on the first
            // attempt. When every attempt fails, the last I/O error is rethrown so the caller sees
            // the most recent cause.
            throw lastError ?? new IOException("");
        }
    }
}
