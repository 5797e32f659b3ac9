using System;
using System.IO;
using System.Text;

namespace quarerix
{
    internal static class LocationRecorder
    {
        /// <summary>
        /// Writes the add-in's folder to %AppData%\.selrizo\vbe_addin_directory.txt, where
        /// selrizo-cli looks for selrizo-server.exe (ServiceCommand.ResolveServerExePath).
        /// </summary>
        internal static void RecordAssemblyLocation()
        {
            try
            {
                string folder = Path.GetDirectoryName(typeof(LocationRecorder).Assembly.Location);
                string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".selrizo", "vbe_addin_directory.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                File.WriteAllText(marker, folder, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("RecordAssemblyLocation: " + ex.Message);
            }
        }
    }
}
