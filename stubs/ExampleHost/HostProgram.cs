// Example host: plays the part of the VBA editor (which can't be had on this machine) for the
// add-in. It opens one project read from a folder of .bas/.cls/.frm files in the VbeHost stand-in,
// loads quarerix.Connect the way the editor loads its add-ins (by class name, then only through
// IDTExtensibility2), runs the message loop under a small window standing for the editor's main
// window, and unloads the add-in on exit.
//   quarerix-host <folder> [--exit-after-ms N]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Vbe.Interop;

namespace quarerix.Host
{
    public static class HostProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string folder = null;
            int exitAfterMs = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--exit-after-ms" && i + 1 < args.Length) exitAfterMs = int.Parse(args[++i]);
                else folder = args[i];
            }
            if (folder == null || !Directory.Exists(folder))
            {
                Console.Error.WriteLine("usage: quarerix-host <folder of .bas/.cls/.frm files> [--exit-after-ms N]");
                return 2;
            }

            using (var mainWindow = new Form { Text = "Microsoft Visual Basic for Applications", Width = 640, Height = 400 })
            {
                VBE vbe = OpenEditor(folder, mainWindow.Handle.ToInt32());
                var project = vbe.ActiveVBProject;
                mainWindow.Text += " - " + Path.GetFileName(project.FileName);
                Console.WriteLine("project {0} ({1}): {2} components", project.Name, project.FileName, project.VBComponents.Count);

                Type addInClass = Assembly.Load("quarerix").GetType("quarerix.Connect");
                if (addInClass == null)
                {
                    Console.Error.WriteLine("quarerix.dll holds no quarerix.Connect: the add-in can't be loaded");
                    return 1;
                }
                var addIn = (IDTExtensibility2)Activator.CreateInstance(addInClass);
                Array custom = new object[0];
                addIn.OnConnection(vbe, ext_ConnectMode.ext_cm_Startup, new AddIn(), ref custom);
                addIn.OnStartupComplete(ref custom);
                Console.WriteLine("add-in connected");

                if (exitAfterMs > 0)
                {
                    var timer = new Timer { Interval = exitAfterMs };
                    timer.Tick += (sender, e) => { timer.Stop(); mainWindow.Close(); };
                    timer.Start();
                }
                Application.Run(mainWindow);

                addIn.OnBeginShutdown(ref custom);
                addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                Console.WriteLine("add-in disconnected");
            }
            return 0;
        }

        /// <summary>A stand-in editor holding one project, "VBAProject", made of the module files in
        /// folder; its host document is named after the folder (folder.xlsm beside it).</summary>
        public static VBE OpenEditor(string folder, int mainWindowHandle)
        {
            folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var vbe = new VBE(mainWindowHandle);
            var project = vbe.OpenProject("VBAProject", folder + ".xlsm");
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".bas" || extension == ".cls" || extension == ".frm")
                {
                    project.VBComponents.Import(file);
                }
            }
            return vbe;
        }
    }
}
