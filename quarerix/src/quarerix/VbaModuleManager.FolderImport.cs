/*
 * Helpers for importing code modules from disk into a project object accessed dynamically, plus
 * string helpers for names and paths. The folder import walks a directory tree and hands each file
 * to the per-file ImportModuleByPath overload. The overloads without a project argument fall back
 * to GetActiveProject().
 */
using System;
using System.IO;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// Looks up the named member of project.Modules and returns its CountOfLines; a null
        /// project, empty name, missing collection or member, or any thrown error all give null.
        /// </summary>
        private int? ResolveOptionalIndex(dynamic project, string componentName)
        {
            if (project == null || string.IsNullOrEmpty(componentName))
            {
                return null;
            }
            try
            {
                dynamic components = project.Modules;
                if (components == null)
                {
                    return null;
                }
                dynamic component = components.Item(componentName);
                if (component == null)
                {
                    return null;
                }
                return (int)component.CountOfLines;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the result within 31 characters by trimming the path, never the marker. For
        /// example, codeLines 120 gives a 15-character suffix, so the path is cut to 16 characters.
        /// </summary>
        private string BuildTruncatedName(string vb6Path, int codeLines)
        {
            string text = "{selrizo_CL:" + codeLines;
            if (string.IsNullOrEmpty(vb6Path))
            {
                vb6Path = "";
            }
            int num = 31 - text.Length;
            // At least one path character is kept, so a very large line count can push the result
            // past 31.
            if (num < 1)
            {
                num = 1;
            }
            if (vb6Path.Length > num)
            {
                vb6Path = vb6Path.Substring(0, num);
            }
            return vb6Path + text;
        }

        private string NormalizePath(string serverPath)
        {
            // Removes every "VBE" anywhere in the string, not just a prefix, then any leading
            // slashes: "/VBE/Mod1" becomes "Mod1".
            return (serverPath ?? string.Empty).Replace("VBE", "").TrimStart(new char[] { '/' });
        }

        private string GetRelativePath(string rootFolder, string filePath)
        {
            if (string.IsNullOrEmpty(rootFolder) || string.IsNullOrEmpty(filePath))
            {
                return null;
            }
            try
            {
                string root = Path.GetFullPath(rootFolder).TrimEnd(new char[]
                {
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                });
                string fullPath = Path.GetFullPath(filePath);
                // Appending a separator means a file equal to the root, or a sibling such as
                // "root2", does not match and gives null. The match ignores case.
                string prefix = root + Path.DirectorySeparatorChar.ToString();
                if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return fullPath.Substring(prefix.Length);
            }
            catch
            {
                return null;
            }
        }
        public bool ImportModuleByPath(string filePath)
        {
            return ImportModuleByPath(GetActiveProject(), filePath);
        }

        public bool ImportFolderByPath(object vbProject, string folderPath)

        {

            if (vbProject == null)

            {

                return false;

            }



            try

            {

                if (!Directory.Exists(folderPath))

                {

                    return false;

                }



                // Recurses into subfolders and tries every file regardless of extension.
                var allFiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);

                int importedCount = 0;



                foreach (var file in allFiles)

                {

                    if (ImportModuleByPath(vbProject, file))

                    {

                        importedCount++;

                    }

                }



                // True if at least one file imported. An exception partway through returns false,
                // but files already imported stay imported.
                return importedCount > 0;

            }

            catch (Exception)

            {

                return false;

            }

        }

        public bool ImportFolderByPath(string folderPath)
        {
            return ImportFolderByPath(GetActiveProject(), folderPath);
        }
    }
}
