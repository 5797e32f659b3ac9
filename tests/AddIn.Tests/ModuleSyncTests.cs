using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using quarerix;
using Xunit;

namespace AddIn.Tests
{
	// Module work on a stand-in VBE project: two standard modules, a class and a form.
	// The calls are those Connect makes (FILE_OPERATION, the import buttons, the bridge's wiring).
	// Hidden strings answer with their id's text, so folder names, the manifest's file name and type
	// names are those ids here, and a path that reads a member by a hidden name stops there.
	public class ModuleSyncTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "m6-" + Guid.NewGuid().ToString("N"));
		private readonly VBE vbe = new VBE(4242);
		private readonly VBProject project;
		private readonly VbaModuleManager manager;

		public ModuleSyncTests()
		{
			Directory.CreateDirectory(folder);
			project = vbe.OpenProject("VBAProject", Path.Combine(folder, "Book1.xlsm"));
			Add(1, "Module1", "Sub One()\r\nEnd Sub");
			Add(1, "Module2", "Sub Two()\r\nEnd Sub");
			Add(2, "Class1", "Public Name As String");
			Add(3, "UserForm1", "Private Sub UserForm_Click()\r\nEnd Sub");
			manager = new VbaModuleManager(vbe);
		}

		public void Dispose()
		{
			try { Directory.Delete(folder, true); } catch (IOException) { }
		}

		private void Add(int type, string name, string code)
		{
			VBComponent component = project.VBComponents.Add(type);
			component.Name = name;
			component.CodeModule.InsertLines(1, code);
		}

		private string Code(string name)
		{
			CodeModule module = project.VBComponents.Item(name).CodeModule;
			return module.CountOfLines == 0 ? string.Empty : module.Lines[1, module.CountOfLines];
		}

		// Writes a manifest as the export writes it (ProjectInfo, JSON) with one module file, its
		// lines ending in CRLF as the VBA editor writes them.
		private string Workspace(string root, string moduleName, string type, string code)
		{
			string relative = Path.Combine(Strings.Get(-281343431), moduleName + ".bas");
			Directory.CreateDirectory(Path.Combine(root, Strings.Get(-281343431)));
			File.WriteAllText(Path.Combine(root, relative), "Attribute VB_Name = \"" + moduleName + "\"\r\n" + code, new UTF8Encoding(false));
			var manifest = new ProjectInfo
			{
				HostFile = project.FileName,
				Modules = new Dictionary<string, ModuleInfo> { [moduleName] = new ModuleInfo { Name = moduleName, Type = type, File = relative } }
			};
			File.WriteAllText(Path.Combine(root, Strings.Get(-281342312)), JsonConvert.SerializeObject(manifest));
			return Path.Combine(root, relative);
		}

		// Calls one of Connect's private module steps (the FILE_OPERATION runner's and the sync
		// import's) with the manager Connect holds; returns the result and the out text.
		private (bool, string) Step(string name, params object[] args)
		{
			var connect = new Connect();
			typeof(Connect).GetField("vbe", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(connect, vbe);
			typeof(Connect).GetField("moduleManager", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(connect, manager);
			object[] all = args.Concat(new object[] { null }).ToArray();
			MethodInfo method = typeof(Connect).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == name && m.GetParameters().Length == all.Length && m.GetParameters().Last().ParameterType == typeof(string).MakeByRefType());
			bool ok = (bool)method.Invoke(connect, all);
			return (ok, (string)all[all.Length - 1]);
		}

		[Fact]
		public void FileOperationsReplaceCheckAndDeleteModules()
		{
			Assert.Same(project, manager.FindProjectByPath(project.FileName));
			Assert.True(Step("TryValidateModule", project, "Module1", (VbaModuleType?)VbaModuleType.StandardModule, "Sub Changed()\r\nEnd Sub").Item1);
			Assert.Equal("Sub Changed()\r\nEnd Sub", Code("Module1"));
			// The sync import finds the class by name and type and writes the new text into it.
			Assert.True(Step("TryImportModule", project, "Class1", (VbaModuleType?)VbaModuleType.ClassModule, "Public Id As Long", null, false).Item1);
			Assert.Equal("Public Id As Long", Code("Class1"));
			// A header line ending in CRLF is stripped before the import.
			Assert.True(Step("TryImportModule", project, "Class1", (VbaModuleType?)VbaModuleType.ClassModule, "@ignoredim\r\nPublic Key As Long", null, false).Item1);
			Assert.Equal("Public Key As Long", Code("Class1"));
			Assert.False(Step("TryImportModule", project, "Class1", (VbaModuleType?)VbaModuleType.UserForm, "Public X", null, false).Item1);
			Assert.True(manager.ModuleExists(project, "Module2"));
			Assert.False(manager.ModuleExists(project, "Module9"));
			// Removal with the workspace goes through the backup's move; when the backup refuses
			// (here: no manifest), the module stays.
			Assert.False(Step("TryResolveModule", project, "Module2").Item1);
			Assert.True(manager.ModuleExists(project, "Module2"));
			Assert.True(manager.DeleteModule(project, "Module2", false).Success);
			Assert.False(manager.ModuleExists(project, "Module2"));
		}

		[Fact]
		public void InvalidModuleNamesAreRefusedBeforeAnyComponentIsAdded()
		{
			Assert.False(manager.ValidateModuleName(null).IsValid);
			Assert.False(manager.ValidateModuleName(new string('A', 32)).IsValid);
			Assert.False(manager.ValidateModuleName("1Module").IsValid);
			VbaOperationResult created = manager.CheckAndSyncModuleResult(project, "9Lives", VbaModuleType.StandardModule, "Sub X()\r\nEnd Sub");
			Assert.False(created.Success);
			Assert.Equal(created.Message, manager.ValidateModuleName("9Lives").SuggestedName);
			Assert.Equal(4, project.VBComponents.Count);
		}

		[Fact]
		public void ModuleListMapsComponentTypesAndLineCounts()
		{
			Assert.Equal(4, manager.GetAllModules().Count);
			List<VbaModuleInfo> modules = manager.EnumerateVbaModules(project);
			Assert.Equal(new[] { "Module1", "Module2", "Class1", "UserForm1" }, modules.Select(m => m.Name));
			Assert.Equal(new[] { VbaModuleType.StandardModule, VbaModuleType.StandardModule, VbaModuleType.ClassModule, VbaModuleType.UserForm }, modules.Select(m => m.Type).ToArray());
			Assert.Equal(new[] { 2, 2, 1, 2 }, modules.Select(m => m.LineCount));
		}

		[Fact]
		public void ImportFromWorkspaceWritesManifestModulesBack()
		{
			string root = Path.Combine(folder, "ws");
			Workspace(root, "Module1", Strings.Get(-281383422), "Sub FromFile()\r\nEnd Sub");
			Assert.True(manager.ImportFromWorkspace(project, root));
			// The header's Attribute line is dropped; the code replaces the module's text.
			Assert.Equal("\r\nSub FromFile()\r\nEnd Sub", Code("Module1"));
		}

		[Fact]
		public void ImportCreatesAMissingModuleByItsRecordedType()
		{
			string root = Path.Combine(folder, "ws");
			Workspace(root, "Shapes", "ClassModule", "Public Area As Double");
			Assert.True(manager.ImportProject(project, root));
			VBComponent created = project.VBComponents.Item("Shapes");
			Assert.Equal(vbext_ComponentType.vbext_ct_ClassModule, created.Type);
			Assert.Contains("Public Area As Double", Code("Shapes"));
		}

		[Fact]
		public void ExportProjectMakesTheWorkspaceFoldersThenStopsAtTheCodeReader()
		{
			string root = Path.Combine(folder, "export");
			Assert.False(manager.EnsureProjectExportFolder(project, out string error, root, false));
			// The four type folders come first; writing a module reads its code through hidden
			// member names (WriteCodeToFile), so the export stops at the first module.
			foreach (int id in new[] { -281343431, -281343436, -281343339, -281294996 })
			{
				Assert.True(Directory.Exists(Path.Combine(root, Strings.Get(id))));
			}
			Assert.StartsWith(Strings.Get(-281453424), error);
			Assert.False(File.Exists(Path.Combine(root, Strings.Get(-281342312))));
			Assert.False(ComponentExporter.BackupInProgress);
		}

		// Presses the button on an STA thread and closes each modal window (the message box) it opens;
		// returns the boxes' texts (Mono's message box keeps its text in msgbox_text).
		internal static List<string> PressClosingDialogs(CommandBarButton button)
		{
			Exception error = null;
			var texts = new List<string>();
			var thread = new Thread(() =>
			{
				var timer = new System.Windows.Forms.Timer { Interval = 100 };
				timer.Tick += delegate
				{
					foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList())
					{
						texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form));
						form.Close();
					}
				};
				timer.Start();
				try { button.Execute(); } catch (Exception ex) { error = ex; }
				timer.Stop();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(thread.Join(30000), "dialog still open");
			Assert.Null(error);
			return texts;
		}

		[Fact]
		public void ExportToFileButtonWritesTheModulesAndTheirDeclarations()
		{
			Connect connect = BehindTheGate.Attach(vbe);
			Array custom = new object[0];
			try
			{
				CommandBarButton button = BehindTheGate.MenuButton(vbe, "ExportModulesToFile");
				Assert.StartsWith("Export Success!\nVBAProject\nFiles:4,Edit:3", PressClosingDialogs(button).Single());
				JObject content = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "VYM", "VBA"), "*.ts").Single()));
				Assert.Equal("VBAProject", (string)content["name"]);
				Assert.Equal(new[] { "Module1", "Module2", "Class1", "UserForm1" }, content["modules"].Select(m => (string)m["name"]).ToArray());
				Assert.Equal("Public Name As String", (string)content["modules"][2]["code"]);
				Assert.Equal(new[] { "One", "Two", "UserForm_Click" }, content["elements"].Select(e => (string)e["name"]).ToArray());
			}
			finally
			{
				connect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
			}
		}

		[Fact]
		public void BridgeHoldCountsNestedHoldsAndExpiresTimedOnes()
		{
			var bridge = new ComponentExporter(vbe);
			bridge.BeginHold();
			bridge.BeginHold();
			bridge.EndHold();
			Assert.True(bridge.IsSuspendedOrHolding());
			bridge.EndHold();
			Assert.False(bridge.IsSuspendedOrHolding());
			bridge.HoldForMilliseconds(150);
			Assert.True(bridge.IsSuspendedOrHolding());
			Thread.Sleep(300);
			Assert.False(bridge.IsSuspendedOrHolding());
			bridge.ReleaseAll();
		}

		[Fact]
		public void BridgeLoopStartsWhenAllowedAndStops()
		{
			var bridge = new ComponentExporter(vbe);
			bool allowed = false, started = false, stopped = false;
			var messages = new List<SyncMessage>();
			bridge.SetProjectInfo(folder, project.FileName);
			bridge.SetChangeHandler(m => { lock (messages) messages.Add(m); });
			bridge.SetIsActiveCheck(() => true);
			bridge.SetCanStartCheck(() => allowed);
			bridge.SetStartedHandler(() => started = true);
			bridge.SetStoppedHandler(() => stopped = true);
			bridge.StartMonitoring();
			Assert.False(bridge.IsRunning());
			allowed = true;
			bridge.StartMonitoring();
			Assert.True(bridge.IsRunning() && started);
			// The loop's editor probe reads the main window through a hidden member name and fails
			// here; after five failed probes the loop reports the editor offline and stops itself.
			// Before that it still runs, and StopAll stops it.
			Thread.Sleep(1500);
			Assert.True(bridge.IsRunning());
			bridge.StopAll(5000);
			Assert.False(bridge.IsRunning());
			Assert.True(stopped);
			Assert.Empty(messages);
			bridge.ReleaseAll();
		}
	}
}
