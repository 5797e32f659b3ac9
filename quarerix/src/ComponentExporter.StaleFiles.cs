using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using Fleck;
internal sealed partial class ComponentExporter
{
    /// <summary>
    /// Removes stale files for one component from a subfolder of baseDirectory, matching names that
    /// equal prefix or start with prefix plus a separator, case-insensitively, and never deleting
    /// keepPath.
    /// </summary>
    private void DeleteMatchingFiles(string prefix, string keepPath)
    {
        if (string.IsNullOrEmpty(baseDirectory))
        {
            return;
        }
        string directory = Path.Combine(baseDirectory, Strings.dkd(-281294996));
        if (!Directory.Exists(directory))
        {
            return;
        }
        try
        {
            foreach (string file in Directory.GetFiles(directory, Strings.dkd(-281383864)))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (name.StartsWith(prefix + Strings.dkd(-281331899), StringComparison.OrdinalIgnoreCase) || name.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Path comparison ignores case, so keepPath must be built the same way as the
                    // enumerated paths to be spared.
                    if (!file.Equals(keepPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // A file that cannot be deleted is skipped and the loop continues.
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
