/*
 * Moves the files and folders tied to one named entry of a project folder's JSON manifest into a
 * new backup folder, then drops that entry from the manifest. CreateBackup validates its input and
 * takes a shared lock. It then reads the manifest, checks that it points at the given skp path,
 * and gathers candidate paths from the entry and from locations chosen by the mode. It refuses if
 * any path is unsafe or still used by another entry. Otherwise it copies the manifest, moves each
 * artifact, calls the caller's save action, and rewrites the manifest through a temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

static class ProjectBackup
{
    /// <summary>
    /// Serializes every backup within the process, so two calls never move artifacts or rewrite a
    /// manifest at the same time.
    /// </summary>
    private static readonly object Gate = new object();

    internal static string CreateBackup(string vsPath, string skpPath, string sanitizedName, int main, Action saveSkp)
    {
        if (main == 100)
        {
            throw new InvalidOperationException("qq");
        }
        // The name must be one plain file-name component, so combining it with vsPath cannot climb
        // out of the project folder.
        if (string.IsNullOrWhiteSpace(sanitizedName) || sanitizedName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || sanitizedName == ".." || sanitizedName == ".")
        {
            throw new InvalidOperationException("");
        }
        if (string.IsNullOrWhiteSpace(vsPath))
        {
            throw new InvalidOperationException("");
        }
        lock (Gate)
        {
            // Normalizing and trimming, for example turning C:\proj\ into C:\proj, lets the later
            // StartsWith(vsPath + separator) checks and Substring(vsPath.Length + 1) line up.
            vsPath = Path.GetFullPath(vsPath).TrimEnd(Path.DirectorySeparatorChar);
            var manifest = Path.Combine(vsPath, "");
            if (!File.Exists(manifest))
            {
                throw new InvalidOperationException("");
            }
            AssertSafePath(vsPath, manifest);
            var root = JObject.Parse(File.ReadAllText(manifest, System.Text.Encoding.UTF8));
            if (!string.Equals(Path.GetFullPath((string)root[""] ?? string.Empty), Path.GetFullPath(skpPath), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("");
            }
            var standards = root[""] as JObject;
            if (standards == null)
            {
                throw new InvalidOperationException("");
            }
            // Materialized with ToList so the same matched properties can later be excluded in the
            // other-entries check and then removed from root.
            var original = standards.Properties().Where(p => p.Value is JObject && string.Equals(p.Name, sanitizedName, StringComparison.OrdinalIgnoreCase)).ToList();
            var artifacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var liveArtifact = Path.Combine(vsPath, "", sanitizedName);
            if (main == 3 && Directory.Exists(liveArtifact))
            {
                artifacts.Add(liveArtifact);
            }
            foreach (var item in original)
            {
                foreach (var key in new[] { "", "" })
                {
                    var old = (string)item.Value[key];
                    if (!string.IsNullOrWhiteSpace(old))
                    {
                        var p = Path.GetFullPath(Path.Combine(vsPath, old));
                        if (!string.Equals(Path.GetFileNameWithoutExtension(p), sanitizedName, StringComparison.OrdinalIgnoreCase) || Directory.Exists(p))
                        {
                            throw new IOException("" + old);
                        }
                        artifacts.Add(p);
                    }
                }
            }
            var ext = main == 2 ? "" : main == 1 ? "" : "";
            artifacts.Add(Path.Combine(vsPath, main == 2 ? "" : main == 1 ? "" : "", sanitizedName + ext));
            artifacts.Add(Path.Combine(vsPath, sanitizedName + ext));
            if (main == 3)
            {
                // Companion paths are added whether or not they exist; the existence filter
                // further down drops the missing ones.
                foreach (var doc in artifacts.ToArray().Where(p => new[] { "", "", "", "" }.Contains(Path.GetExtension(p).ToUpperInvariant())))
                {
                    foreach (var companion in new[] { "", "", "", "" })
                    {
                        artifacts.Add(Path.ChangeExtension(doc, companion));
                    }
                }
            }
            foreach (var item in artifacts)
            {
                AssertSafePath(vsPath, item);
            }
            // Any other entry that references a collected path, or a path inside a collected
            // folder, aborts the run before anything moves, because moving the artifact would
            // break that entry.
            foreach (var item in standards.Properties().Except(original))
            {
                foreach (var key in new[] { "", "" })
                {
                    var newPath = (string)item.Value[key];
                    if (!string.IsNullOrWhiteSpace(newPath))
                    {
                        var p = Path.GetFullPath(Path.Combine(vsPath, newPath));
                        if (artifacts.Any(a => string.Equals(a, p, StringComparison.OrdinalIgnoreCase) || p.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                        {
                            throw new IOException("" + newPath);
                        }
                    }
                }
            }
            artifacts.RemoveWhere(p => File.Exists(p + ""));
            // Keeps only paths that exist and are not inside another collected folder, so a folder
            // moves once with its contents: with D and D\x listed, only D moves.
            var sourceArtifacts = artifacts.Where(p => (File.Exists(p) || Directory.Exists(p)) && !artifacts.Any(a => !string.Equals(p, a, StringComparison.OrdinalIgnoreCase) && p.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToArray();
            var backup = Path.Combine(vsPath, "", Guid.NewGuid().ToString(""));
            AssertSafePath(vsPath, backup);
            Directory.CreateDirectory(backup);
            File.Copy(manifest, Path.Combine(backup, ""));
            var staged = new List<Tuple<string, string>>();
            var skpSaved = false;
            try
            {
                foreach (var source in sourceArtifacts)
                {
                    // Mirrors the path relative to vsPath; for example, C:\proj\a\b.x under
                    // C:\proj becomes a\b.x. AssertSafePath already guaranteed that prefix.
                    var staging = Path.Combine(backup, "", source.Substring(vsPath.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(staging));
                    MoveArtifact(source, staging);
                    staged.Add(Tuple.Create(source, staging));
                }
                // Runs only after every move has succeeded; once it returns, the moves are kept
                // and no rollback happens.
                saveSkp();
                skpSaved = true;
                foreach (var item in original)
                {
                    item.Remove();
                }
                // Writing a temp file in the same folder and then calling File.Replace swaps the
                // manifest in one step, so it is never left half written.
                var temp = Path.Combine(vsPath, "" + Guid.NewGuid().ToString("") + "");
                File.WriteAllText(temp, root.ToString(), new System.Text.UTF8Encoding(false));
                File.Replace(temp, manifest, null);
                return "" + sanitizedName + "" + backup;
            }
            catch (Exception ex)
            {
                // Undoes the moves in reverse order, and only while the save has not happened; if
                // undoing fails, the backup path is reported so the files can be recovered by
                // hand.
                if (!skpSaved)
                {
                    try
                    {
                        foreach (var item in staged.AsEnumerable().Reverse())
                        {
                            MoveArtifact(item.Item2, item.Item1);
                        }
                    }
                    catch (Exception rollback)
                    {
                        throw new IOException("" + backup + "" + rollback.Message, ex);
                    }
                }
                throw new IOException((skpSaved ? "" : "") + "" + backup + "" + ex.Message, ex);
            }
        }
    }

    private static void MoveArtifact(string source, string destination)
    {
        if (Directory.Exists(source))
        {
            Directory.Move(source, destination);
        }
        else
        {
            File.Move(source, destination);
        }
    }

    /// <summary>
    /// Requires the path to lie strictly below vsRoot. It then walks from the path up to the drive
    /// root, rejecting any existing step that is a reparse point: C:\proj\a\b checks b, a, proj and
    /// then C:\.
    /// </summary>
    private static void AssertSafePath(string vsRoot, string path)
    {
        path = Path.GetFullPath(path);
        if (!path.StartsWith(vsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("" + path);
        }
        for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("" + current);
            }
        }
    }

    internal static string Execute(string vsPath, string skpPath, string name, int mode, Action save) => CreateBackup(vsPath, skpPath, name, mode, save);
}
