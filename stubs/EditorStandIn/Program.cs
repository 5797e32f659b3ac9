// Stand-in for the external AI code editor that the add-in's Start AI programming launches on a
// workspace folder (Connect.StartAi.cs/Connect.InstallSearch.cs; the real editor is an outside program). It starts with
// the arguments it is given, records them, shows one window titled with the opened folder's name
// and stays until that window is closed.
// The record: one line per start, "<process id>\t<argument>\t<argument>...", appended to the file
// that EDITOR_STANDIN_RECORD names, else to "<this program's path>.launches" beside it.
// usage: editor-standin.exe [folder]
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EditorStandIn
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string record = Environment.GetEnvironmentVariable("EDITOR_STANDIN_RECORD");
            if (string.IsNullOrEmpty(record))
            {
                record = Assembly.GetEntryAssembly().Location + ".launches";
            }
            File.AppendAllText(record, Process.GetCurrentProcess().Id + "\t" + string.Join("\t", args) + Environment.NewLine);

            string folder = args.Length > 0 ? args[0].Trim('"') : string.Empty;
            string title = string.IsNullOrEmpty(folder) ? "Editor stand-in" : Path.GetFileName(folder.TrimEnd('/', '\\')) + " - Editor stand-in";
            using (Form window = new Form { Text = title, Width = 480, Height = 160 })
            {
                window.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Opened: " + (folder.Length == 0 ? "(nothing)" : folder) });
                Application.Run(window);
            }
            return 0;
        }
    }
}
