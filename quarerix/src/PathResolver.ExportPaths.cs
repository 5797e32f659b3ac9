/*
 * Derives comparison keys for file names and builds the export and data-folder paths for a file.
 * AreSameFileName reduces both names with ToCompareKey and compares the results ignoring case.
 * ToCompareKey cuts the name after a known extension, keeps only the file name, maps two fixed
 * names onto one shared key, and otherwise prefers a named regex group. GetExportPath reads the
 * export mode from the app settings and chooses between BuildAlternatePath and a folder under the
 * workspace root; GetDataFolderPath appends two fixed segments to that result.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

internal static partial class PathResolver
{
    internal static bool AreSameFileName(string first, string second)
    {
      try
      {
        string firstKey = ToCompareKey(first);
        string secondKey = ToCompareKey(second);
        // A missing key on either side means no match, so two unreadable names are never treated
        // as equal.
        if (string.IsNullOrEmpty(firstKey) || string.IsNullOrEmpty(secondKey))
          return false;
        return string.Equals(firstKey, secondKey, StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        return false;
      }
    }

    private static string ToCompareKey(string name)
    {
      if (string.IsNullOrEmpty(name))
        return null;
      string path = TrimAfterKnownExtension(name) ?? name;
      string fileName = null;
      try
      {
        fileName = Path.GetFileName(path);
      }
      catch
      {
      }
      if (string.IsNullOrEmpty(fileName))
        return null;
      // Both of these names collapse to the same fixed key that IsModuleLikeName and
      // ResolveWorkbookPath also test for, so they compare as equal.
      if (string.Equals(fileName, Strings.Get(-281465540), StringComparison.OrdinalIgnoreCase) || string.Equals(fileName, Strings.Get(-281465558), StringComparison.OrdinalIgnoreCase))
        return Strings.Get(-281377807);
      try
      {
        Match match = Regex.Match(fileName, Strings.Get(-281465573), RegexOptions.CultureInvariant);
        if (match.Success)
        {
          // The named group replaces the whole file name only when it matched something non-empty;
          // otherwise the plain file name is the key.
          string str = match.Groups[Strings.Get(-281465709)].Value;
          if (!string.IsNullOrEmpty(str))
            return str;
        }
      }
      catch
      {
      }
      return fileName;
    }

    public static string BuildAlternatePath(string path)
    {
      if (string.IsNullOrEmpty(path))
        return null;
      try
      {
        // For a root path such as "C:\" the directory is null, Path.Combine throws, and the catch
        // returns null.
        string directory = Path.GetDirectoryName(path);
        string extension = Path.GetExtension(path).TrimStart('.').Replace('.', '_');
        // The stem is joined to the extension, without its leading dot, by fixed text and followed
        // by a fixed ending, so the result stays in the same folder as the source file.
        string fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(path)) + Strings.Get(-281330828) + extension + Strings.Get(-281465722);
        return Path.Combine(directory, fileName);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// 按导出模式设置返回导出路径
    /// </summary>
    public static string GetExportPath(string path)
    {
      if (string.IsNullOrEmpty(path))
        return null;
      // Mode 0 always places the export beside the source file, whatever the workspace.
      if ((int) quarerix.UserConfig.AppSettings.Instance.ExportModeSetting == 0)
        return BuildAlternatePath(path);
      string alternate = BuildAlternatePath(path);
      // The alternate path is used only when the workspace manager places it in the same workspace
      // as the source; otherwise a folder is built under the workspace root.
      if (WorkspaceManager.IsSameWorkspace(alternate, path))
        return alternate;
      string root = WorkspaceManager.GetWorkspaceRoot();
      string folderName = WorkspaceManager.BuildFolderName(path);
      return Path.Combine(root, folderName);
    }

    public static string GetDataFolderPath(string path)
    {
      if (string.IsNullOrEmpty(path))
        return null;
      try
      {
        // Exceptions thrown by GetExportPath or the workspace manager are caught here and turn
        // into null.
        string exportPath = GetExportPath(path);
        if (string.IsNullOrEmpty(exportPath))
          return null;
        return Path.Combine(Path.Combine(exportPath, Strings.Get(-281344348)), Strings.Get(-281465715));
      }
      catch
      {
        return null;
      }
    }
}
