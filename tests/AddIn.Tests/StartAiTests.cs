using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using quarerix;
using quarerix.Host;
using quarerix.UserConfig;
using Xunit;

namespace AddIn.Tests
{
    // Start AI programming (HandleOpenButtonClick) and SyncNow (HandleButtonClick) on the
    // stand-in VBE. Both sit behind the licence channel (LicenceTests shows the clicks stop there),
    // so each test takes the steps the click takes after its check, in its order. The editor is
    // stubs/EditorStandIn, installed as the lookup expects (<install>/Trae.exe and the command
    // <install>/<id -281408558>/<id -281408541>), which records each start beside the command.
    public class StartAiTests : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "s10-" + Guid.NewGuid().ToString("N"));
        private readonly string savedEditorPath = AppSettings.Instance.TraeCmdPath;
        private readonly Connect connect;
        private readonly List<string> workspaces = new List<string>();

        public StartAiTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Module1.bas"), "Attribute VB_Name = \"Module1\"\r\nSub Main()\r\nEnd Sub\r\n");
            connect = BehindTheGate.Attach(HostProgram.OpenEditor(folder, 1), attachMenu: false);
        }

        public void Dispose()
        {
            foreach (string line in Directory.GetFiles(folder, "*.launches", SearchOption.AllDirectories).SelectMany(File.ReadAllLines))
            {
                try { System.Diagnostics.Process.GetProcessById(int.Parse(line.Split('\t')[0])).Kill(); } catch (ArgumentException) { }
            }
            Array custom = new object[0];
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
            AppSettings.Instance.TraeCmdPath = savedEditorPath;
            AppSettings.Instance.Save();
            Environment.SetEnvironmentVariable(Strings.Get(-281399279), null);
            foreach (string path in workspaces.Concat(new[] { folder }).Where(Directory.Exists))
            {
                try { Directory.Delete(path, true); } catch (IOException) { }
            }
        }

        private object Call(string name, params object[] arguments)
        {
            return typeof(Connect).GetMethod(name, Members).Invoke(connect, arguments);
        }

        private object Get(string name)
        {
            return typeof(Connect).GetField(name, Members).GetValue(connect);
        }

        /// <summary>Installs the stand-in editor as name; returns the command path the lookup accepts.</summary>
        private string InstallEditor(string name)
        {
            string install = Path.Combine(folder, "editors", name);
            string command = Path.Combine(install, Strings.Get(-281408558), Strings.Get(-281408541));
            Directory.CreateDirectory(Path.GetDirectoryName(command));
            string standIn = Path.Combine(Path.GetDirectoryName(typeof(StartAiTests).Assembly.Location), "editor-standin.exe");
            File.Copy(standIn, Path.Combine(install, "Trae.exe"));
            File.Copy(standIn, command);
            return command;
        }

        /// <summary>The stand-in's starts recorded beside command within 10 s: process id and arguments.</summary>
        private static string[][] Launches(string command, int count = 1)
        {
            string record = command + ".launches";
            for (int waited = 0; waited < 10000; waited += 100)
            {
                string[] lines = File.Exists(record) ? File.ReadAllLines(record) : new string[0];
                if (lines.Length >= count)
                {
                    return lines.Select(l => l.Split('\t')).ToArray();
                }
                Thread.Sleep(100);
            }
            return new string[0][];
        }

        /// <summary>FindProjectWithRetry and the module manager it makes, as the click starts.</summary>
        private object Project(out VbaModuleManager manager, out string documentPath)
        {
            object[] arguments = { null };
            object project = Call("FindProjectWithRetry", arguments);
            documentPath = (string)arguments[0];
            manager = (VbaModuleManager)Get("moduleManager");
            workspaces.Add(manager.GetWorkspacePath(project));
            return project;
        }

        /// <summary>TryRegisterModule as the click calls it; its error, or null when it succeeded.</summary>
        private string Register(object project, string workspace)
        {
            object[] arguments = { project, workspace, "OnStartupButtonClick", null };
            return (bool)Call("TryRegisterModule", arguments) ? null : (string)arguments[3] ?? "failed";
        }

        /// <summary>A workspace as an export leaves it (its manifest, ProjectInfo, and one module file),
        /// for the steps that follow an export: the export itself stops at the code reader here.</summary>
        private static void WriteWorkspace(string workspace, string documentPath, string code)
        {
            string relative = Path.Combine(Strings.Get(-281343431), "Module1.bas");
            Directory.CreateDirectory(Path.Combine(workspace, Strings.Get(-281343431)));
            File.WriteAllText(Path.Combine(workspace, relative), "Attribute VB_Name = \"Module1\"\n" + code);
            var manifest = new ProjectInfo
            {
                HostFile = documentPath,
                Modules = new Dictionary<string, ModuleInfo> { ["Module1"] = new ModuleInfo { Name = "Module1", Type = Strings.Get(-281383422), File = relative } }
            };
            File.WriteAllText(Path.Combine(workspace, Strings.Get(-281342312)), JsonConvert.SerializeObject(manifest));
        }

        [Fact]
        public void ExportStartsTheEditorOnTheNewWorkspaceAndWritesItUpToTheCodeReader()
        {
            string command = InstallEditor("editor");
            AppSettings.Instance.TraeCmdPath = command;
            object project = Project(out VbaModuleManager manager, out string documentPath);
            Assert.Equal(((VBProject)project).FileName, documentPath);
            string workspace = manager.GetWorkspacePath(project);
            Assert.False(Directory.Exists(workspace));
            // A workbook's first run: its workspace is not there yet and is checked where it will be made.
            WorkspaceManager.VerifyWritableDirectory(workspace, false);

            string exportFolder = manager.GetExportFolder(project);
            Directory.CreateDirectory(exportFolder);
            // BuildWorkbookInfo (the host record) reads this process's image path through kernel32,
            // which Mono lacks: here the click only logs that and starts nothing in the background.
            var start = (Task<bool>)Call("StartHostAsync", exportFolder);
            // The type folders are made; writing a module reads its code through hidden member
            // names, so here the export stops there (and the click with "conditions not met").
            Assert.False(manager.ExportVbaModulesToLocal(project));
            Assert.True(Directory.Exists(Path.Combine(exportFolder, Strings.Get(-281343431))));

            // The editor started in the background on the workspace: the click skips its own launch.
            Assert.True((bool)Call("WaitForHostTask", start));
            Assert.True(start.Wait(10000) && start.Result);
            string[] launch = Launches(command).Single();
            Assert.Equal(exportFolder, launch[1]);
            Assert.Equal(int.Parse(launch[0]), ((Dictionary<string, int>)Get("ProcessIds"))[exportFolder]);
            Assert.Equal(exportFolder, (string)Get("ActiveProjectKey"), ignoreCase: true);
        }

        [Fact]
        public void ImportBringsAChangedModuleBackAndBindsTheWorkspace()
        {
            object project = Project(out VbaModuleManager manager, out string documentPath);
            string workspace = manager.GetWorkspacePath(project);
            WriteWorkspace(workspace, documentPath, "Sub Changed()\r\nEnd Sub");

            Assert.True(manager.ImportFromWorkspace(project, workspace));
            CodeModule module = ((VBProject)project).VBComponents.Item("Module1").CodeModule;
            Assert.Contains("Sub Changed()", module.Lines[1, module.CountOfLines]);
            Assert.Null(Register(project, workspace));
            Assert.Equal(workspace, ((global::ComponentExporter)Get("Bridge")).GetWorkspacePath());
        }

        [Fact]
        public void SyncNowPreparesTheProjectFolderAndRunsToTheLaunch()
        {
            object project = Project(out VbaModuleManager manager, out string documentPath);
            string folder = manager.GetPersistentVSExportFolder(project);
            Assert.False((bool)Call("IsProjectFolder", folder));

            // Preparing runs the export (stopping at the code reader here, see above).
            object[] arguments = { project, null, null, false };
            Assert.False((bool)Call("TryResolveModulePath", arguments));
            Assert.StartsWith(Strings.Get(-281453424), (string)arguments[2]);
            Assert.True(Directory.Exists(Path.Combine(folder, Strings.Get(-281343431))));

            // A prepared folder needs no channel: the click goes straight to the launch of
            // vogen://VBA_SYNC_NOW (no handler answers it on this machine; its error box is closed).
            WriteWorkspace(folder, documentPath, "Sub Main()\r\nEnd Sub");
            Assert.True((bool)Call("IsProjectFolder", folder));
            LicenceTests.CloseWindow<Form>(() => Call("HandleButtonClick", null, false));
            Assert.Null(Get("Bridge"));
        }

        [Fact]
        public void EditorLookupTakesTheSavedPathThenRepairsItThenSearchesPath()
        {
            string first = InstallEditor("first");
            string second = InstallEditor("second");
            // The variable's name is a hidden string (the search path), so here it is the id's text.
            Environment.SetEnvironmentVariable(Strings.Get(-281399279), Path.GetDirectoryName(second));
            Func<BuildOptions> lookup = () => (BuildOptions)Call("ResolveInstallLocation", new System.Text.StringBuilder());

            // The saved path comes first, before the search path's editor.
            AppSettings.Instance.TraeCmdPath = first;
            Assert.Equal(first, lookup().GetLabel());

            // A saved path inside an install folder is completed to its command and saved again.
            AppSettings.Instance.TraeCmdPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(first)), "Trae.exe");
            Assert.Equal(first, lookup().GetLabel());
            Assert.Equal(first, AppSettings.Instance.TraeCmdPath);

            AppSettings.Instance.TraeCmdPath = string.Empty;
            Assert.Equal(second, lookup().GetLabel());
            Assert.Equal(second, AppSettings.Instance.TraeCmdPath);
        }

        [Fact]
        public void UnwritableWorkspaceIsRefusedBeforeAnythingRuns()
        {
            string file = Path.Combine(folder, "Module1.bas");
            Assert.ThrowsAny<IOException>(() => WorkspaceManager.VerifyWritableDirectory(Path.Combine(file, "root"), true));
            Assert.ThrowsAny<IOException>(() => WorkspaceManager.VerifyWritableDirectory(Path.Combine(file, "workspace"), false));
            WorkspaceManager.VerifyWritableDirectory(Path.Combine(folder, "not-yet", "workspace"), false);
            Assert.False(Directory.Exists(Path.Combine(folder, "not-yet")));
        }
    }
}
