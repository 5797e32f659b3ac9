using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace quarerix
{
    internal static class InstallRecorder
    {
        /// <summary>
        /// Records a project registered with its folder in %AppData%\.selrizo\vbe_projects.json,
        /// one entry per project hash (a later registration replaces the earlier one).
        /// </summary>
        internal static void Record(string folder, string projectName, string hostKind, string hash, string source)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".selrizo", "vbe_projects.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                JObject records = File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject();
                records[hash] = new JObject
                {
                    ["folder"] = folder,
                    ["projectName"] = projectName,
                    ["hostKind"] = hostKind,
                    ["source"] = source,
                    ["recordedAtUtc"] = DateTime.UtcNow.ToString("o")
                };
                File.WriteAllText(path, records.ToString(Formatting.Indented), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("InstallRecorder: " + ex.Message);
            }
        }
    }
}
