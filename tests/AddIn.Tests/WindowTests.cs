using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using quarerix;
using quarerix.UserConfig;
using Xunit;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace AddIn.Tests
{
    // The add-in's windows, opened through the code that opens them and driven from a UI
    // timer while they are modal (under Xvfb).
    public class WindowTests
    {
        // One STA thread with a message loop runs every window here. Mono posts all await
        // continuations of WinForms code to the thread that first made a control, so it is made
        // when this assembly loads, before any test makes a window on a thread that then ends.
        private static readonly Control Pump = StartPump();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartPumpFirst()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WindowTests).TypeHandle);
        }

        private static Control StartPump()
        {
            Control pump = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { pump = new Control(); pump.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return pump;
        }

        // Runs body on the UI thread; steps run in order from a WinForms timer, each once a
        // visible window of its type is up (MessageBox windows are Forms on Mono).
        private static void OnUi(Action body, params (Type type, Action<Form> act)[] steps)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Pump.BeginInvoke(new Action(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                int next = 0;
                timer.Tick += delegate
                {
                    if (next >= steps.Length) { timer.Stop(); return; }
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => steps[next].type.IsInstanceOfType(f) && f.Visible);
                    if (form == null) return;
                    // Run outside Tick: Mono fires no timer tick while its handler runs, so a
                    // MessageBox opened by the step would never be answered.
                    Action<Form> act = steps[next++].act;
                    form.BeginInvoke(new Action(() => { try { act(form); } catch (Exception ex) { error = error ?? ex; } }));
                };
                timer.Start();
                try { body(); } catch (Exception ex) { error = error ?? ex; }
                timer.Dispose();
                done.Set();
            }));
            Assert.True(done.Wait(60000), "window still open");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static Connect addIn;

        // Presses a button of the add-in's menu on the stand-in editor, built the way OnConnection
        // builds it after its licence check (buttons are captioned with their handler's name).
        private static void Press(string caption)
        {
            if (addIn == null)
            {
                addIn = new Connect();
                typeof(Connect).GetField("vbe", Members).SetValue(addIn, new VBE(1));
                typeof(Connect).GetMethod("AttachMenu", Members).Invoke(addIn, null);
            }
            var menu = (CommandBarPopup)typeof(Connect).GetField("addinMenu", Members).GetValue(addIn);
            menu.Controls.Cast<CommandBarControl>().OfType<CommandBarButton>().Single(b => b.Caption == caption).Execute();
        }

        private static readonly Type MessageBoxType = typeof(MessageBox).GetNestedTypes(BindingFlags.NonPublic).FirstOrDefault(t => typeof(Form).IsAssignableFrom(t)) ?? typeof(Form);

        private static (Type, Action<Form>) Answer(DialogResult result)
        {
            return (MessageBoxType, f => f.DialogResult = result);
        }

        // Polls from the test thread; the window list may change under it.
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try { if (condition()) return true; } catch (InvalidOperationException) { }
            }
            return false;
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static void Edit(Form form, Action change)
        {
            change();
            var grid = Field<PropertyGrid>(form, "propertyGrid");
            typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new PropertyValueChangedEventArgs(grid.SelectedGridItem, null) });
        }

        private static JObject SavedSettings()
        {
            return JObject.Parse(File.ReadAllText(AppSettings.Instance.ConfigFilePath));
        }

        [Fact]
        public void SettingsDialogSavesOnOkRevertsOnCancelAndResetsToDefaults()
        {
            AppSettings settings = AppSettings.Instance;
            OnUi(() => Press("OnShowConfigClick"),
                (typeof(UserConfigForm), f => { Edit(f, () => settings.SyncServerPort = 18801); Field<Button>(f, "okButton").PerformClick(); }));
            Assert.Equal(18801, (int)SavedSettings()["SyncServerPort"]);

            OnUi(() => Press("OnShowConfigClick"),
                (typeof(UserConfigForm), f => { Edit(f, () => settings.SyncServerPort = 18802); Field<Button>(f, "cancelButton").PerformClick(); }),
                Answer(DialogResult.Yes),
                Answer(DialogResult.No));
            Assert.Equal(18801, settings.SyncServerPort);

            OnUi(() => Press("OnShowConfigClick"),
                (typeof(UserConfigForm), f => { Field<Button>(f, "resetButton").PerformClick(); }),
                Answer(DialogResult.Yes),
                (typeof(UserConfigForm), f => { Assert.Equal(18765, settings.SyncServerPort); Field<Button>(f, "applyButton").PerformClick(); f.Close(); }));
            Assert.Equal(18765, (int)SavedSettings()["SyncServerPort"]);
        }

        [Fact]
        public void ExportModeIsSavedAndReloaded()
        {
            AppSettings settings = AppSettings.Instance;
            settings.ExportModeSetting = ExportMode.LocalDirectory;
            Assert.True(settings.Save());
            settings.ExportModeSetting = ExportMode.CustomWorkspace;
            settings.ReloadFromDisk();
            Assert.Equal(ExportMode.LocalDirectory, settings.ExportModeSetting);
            settings.ExportModeSetting = ExportMode.CustomWorkspace;
            settings.Save();
            // A file that can't be read is kept beside it before the next save replaces it.
            File.WriteAllText(settings.ConfigFilePath, "{not json");
            settings.ReloadFromDisk();
            settings.Save();
            Assert.Equal("{not json", File.ReadAllText(settings.ConfigFilePath + ".bak"));
        }

        [Fact]
        public void SettingsFileWrittenByAnotherProgramIsReloadedAndAnnounced()
        {
            AppSettings settings = AppSettings.Instance;
            settings.HttpLogPort = 9877;
            settings.Save();
            int announced = 0;
            EventHandler<SettingsEventArgs> handler = (sender, e) => announced = e.GetSettings().HttpLogPort;
            AppSettings.AddSettingsChangedHandler(handler);
            try
            {
                // Past the second in which the add-in ignores the echo of its own save.
                Thread.Sleep(1200);
                JObject file = SavedSettings();
                file["HttpLogPort"] = 9880;
                File.WriteAllText(settings.ConfigFilePath, file.ToString());
                Assert.True(WaitFor(() => settings.HttpLogPort == 9880 && announced == 9880));
            }
            finally
            {
                AppSettings.RemoveSettingsChangedHandler(handler);
                settings.HttpLogPort = 9877;
                settings.Save();
            }
        }

        [Fact]
        public void PortWindowRefusesConflictsAndOutOfRangePortsAndSavesDistinctOnes()
        {
            AppSettings settings = AppSettings.Instance;
            settings.AutoCheckUpdate = false;
            settings.SyncServerPort = 18765;
            settings.Save();
            Action<Form, string, string, string> set = (f, sync, mcp, http) =>
            {
                Field<TextBox>(f, "txtRemoteConfigHost").Text = "localhost";
                Field<TextBox>(f, "txtSyncPort").Text = sync;
                Field<TextBox>(f, "txtMCPPort").Text = mcp;
                Field<TextBox>(f, "txtHttpPort").Text = http;
                Field<Button>(f, "btnOK").PerformClick();
            };
            OnUi(() => Press("PortConfigWindow"),
                (typeof(PortConfigWindow), f => { set(f, "18900", "18900", "18902"); }),
                Answer(DialogResult.OK),
                (typeof(PortConfigWindow), f => { Assert.Equal(18765, settings.SyncServerPort); set(f, "18900", "70000", "18902"); }),
                Answer(DialogResult.OK),
                (typeof(PortConfigWindow), f => { Assert.Equal(18765, settings.SyncServerPort); set(f, "18900", "18901", "18902"); }),
                Answer(DialogResult.Yes));
            JObject saved = SavedSettings();
            Assert.Equal("localhost", (string)saved["RemoteConfigHost"]);
            Assert.Equal(new[] { 18900, 18901, 18902 }, new[] { (int)saved["SyncServerPort"], (int)saved["McpServerPort"], (int)saved["HttpLogPort"] });
            // Yes to the restart: the services start again and listen on the new port.
            Assert.True(WaitFor(() => Field<WebSocketBridge>(addIn, "HostConnection")?.IsRunning() == true));
            using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, 18900);
            typeof(Connect).GetMethod("ResetSession", Members).Invoke(addIn, new object[] { "test" });
            settings.Reset();
            settings.Save();
        }

        [Fact]
        public void MouseHoverToggleFlipsAndSavesItsSetting()
        {
            bool before = AppSettings.Instance.EnableMouseHoverActivation;
            OnUi(() => Press("OnToggleMouseHoverClick"), Answer(DialogResult.OK));
            Assert.Equal(!before, (bool)SavedSettings()["EnableMouseHoverActivation"]);
            OnUi(() => Press("OnToggleMouseHoverClick"), Answer(DialogResult.OK));
            Assert.Equal(before, AppSettings.Instance.EnableMouseHoverActivation);
        }

        [Fact]
        public void StartAiChoiceReturnsTheChosenDirectionAndSavesTheTopMostBox()
        {
            SyncDirection chosen = SyncDirection.DirectOpen;
            DialogResult result = DialogResult.None;
            bool? notified = null;
            OnUi(() =>
            {
                using (var form = new StartAiProgrammingChoiceForm(true, true, "Book1.xlsm", null))
                {
                    form.AddTopMostListener(on => notified = on);
                    result = form.ShowDialog();
                    chosen = form.GetSyncMode();
                }
            }, (typeof(StartAiProgrammingChoiceForm), f =>
            {
                Field<CheckBox>(f, "traeAlwaysOnTopCheckBox").Checked = !AppSettings.Instance.TraeDefaultTopMost;
                Field<Button>(f, "openFromTraeButton").PerformClick();
            }));
            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(SyncDirection.TraeSyncToVba, chosen);
            Assert.Equal(notified, AppSettings.Instance.TraeDefaultTopMost);
            Assert.Equal(notified, (bool)SavedSettings()["TraeDefaultTopMost"]);
        }

        [Fact]
        public void UpdateWindowDownloadsTheFeedReleaseAndKeepsOnlyAVerifiedPackage()
        {
            string folder = Path.Combine(Path.GetTempPath(), "addin-feed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "quarerix-99.1.0.zip"), new byte[70000]);
            File.WriteAllText(Path.Combine(folder, "quarerix-99.1.0.zip.notes"), "notes of 99.1");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string feedExe = Path.Combine(Path.GetDirectoryName(typeof(AppSettings).Assembly.Location), "release-feed.exe");
            using (Process feed = Process.Start(new ProcessStartInfo("mono", "\"" + feedExe + "\" --dir \"" + folder + "\" --port " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    feed.StandardOutput.ReadLine();
                    string url = "http://127.0.0.1:" + port + "/releases.json";
                    // The start-up check shows its window only for a newer release.
                    AppSettings.Instance.UpdateFeedUrl = url;
                    new Connect().StartUpdateCheck();
                    Form offer = null;
                    Assert.True(WaitFor(() => (offer = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is AutoUpdaterForm && f.Visible)) != null));
                    AppSettings.Instance.UpdateFeedUrl = string.Empty;
                    offer.Invoke(new Action(() => { Assert.Contains("99.1.0", Field<Label>(offer, "lblTitle").Text); offer.Close(); }));

                    var downloader = new UpdateDownloader(url);
                    UpdateManifest manifest = downloader.FetchLatestReleaseAsync().Result;
                    Assert.Equal("99.1.0", manifest.Version);
                    Assert.Contains("notes of 99.1", downloader.BuildChangeLog(manifest, 10));

                    string title = null, info = null;
                    OnUi(() =>
                    {
                        using (var form = new AutoUpdaterForm())
                        {
                            form.SetUpdater(downloader);
                            form.ShowUpdateAvailable(manifest, "1.0.0");
                            form.ShowDialog();
                            title = Field<Label>(form, "lblTitle").Text;
                            info = Field<TextBox>(form, "txtInfo").Text;
                        }
                    }, (typeof(AutoUpdaterForm), f =>
                    {
                        Field<Button>(f, "btnOk").VisibleChanged += delegate { f.Close(); };
                        Field<Button>(f, "btnEncDownload").PerformClick();
                    }));
                    // The verified package is kept; this machine has no installer to start for it.
                    string package = Path.Combine(Path.GetTempPath(), "selrizo-vbe-update", "quarerix-99.1.0.zip");
                    Assert.Equal(70000, new FileInfo(package).Length);
                    Assert.Equal("加密包下载失败", title);
                    Assert.Contains("启动安装程序", info);

                    downloader = new UpdateDownloader(url);
                    manifest.Release.SetChecksum(new string('0', 64));
                    DownloadResult bad = downloader.DownloadAndInstallAsync(manifest).Result;
                    Assert.False(bad.Succeeded());
                    Assert.False(File.Exists(package));
                    manifest.Release.SetChecksum(null);
                    Assert.False(downloader.DownloadAndInstallAsync(manifest).Result.Succeeded());
                }
                finally
                {
                    feed.Kill();
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void FileListRenamesTheCheckedFileThroughTheInputDialog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "addin-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a.bas"), "x");
            try
            {
                OnUi(() =>
                {
                    using (var form = new FileListForm(folder, folder, folder, ".bas", new[] { ".bas" }, (export, source) => (ResultCode.Success, false)))
                    {
                        form.ShowDialog();
                    }
                },
                (typeof(FileListForm), f =>
                {
                    Field<ListView>(f, "fileListView").Items[0].Checked = true;
                    Field<Button>(f, "renameButton").PerformClick();
                }),
                (typeof(InputDialog), f =>
                {
                    f.Controls.OfType<TextBox>().Single().Text = "b.bas";
                    f.DialogResult = DialogResult.OK;
                }),
                (typeof(FileListForm), f => f.Close()));
                Assert.True(File.Exists(Path.Combine(folder, "b.bas")));
                Assert.False(File.Exists(Path.Combine(folder, "a.bas")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void McpJsonEditorShowsTheJsonAndCopiesIt()
        {
            string json = AppSettings.Instance.McpConfigJson;
            string copied = null;
            OnUi(() => new TextValueEditor().EditValue(null, null, json),
                (typeof(ClipboardDialog), f =>
                {
                    f.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.None).PerformClick();
                    copied = Clipboard.GetText();
                    f.DialogResult = DialogResult.OK;
                }));
            Assert.Equal(json, copied);
        }

        [Fact]
        public void SaveOrDiscardDialogAnswersSaveWithEnter()
        {
            DialogResult result = DialogResult.None;
            OnUi(() => { using (var dialog = new MessageDialog("Form1")) result = dialog.ShowDialog(); },
                (typeof(MessageDialog), f => { ((Button)f.AcceptButton).PerformClick(); }));
            Assert.Equal(DialogResult.Yes, result);
        }

        [Fact]
        public void ProgressWindowsShowTheirProgressAndClose()
        {
            int shown = -1;
            ProgressForm form = null;
            // The write-back jobs open, move and close it through OpenProgressForm, UpdateProgressForm and CloseProgressForm.
            Func<string, object[], object> call = (name, arguments) => typeof(Connect).GetMethod(name, Members).Invoke(new Connect(), arguments);
            OnUi(() =>
            {
                form = (ProgressForm)call("OpenProgressForm", new object[] { "title", ".bas", "start", 15 });
                call("UpdateProgressForm", new object[] { form, "step", 150 });
                shown = Field<ProgressBar>(form, "progressBar").Value;
                call("CloseProgressForm", new object[] { form });
            });
            Assert.Equal(100, shown);
            Assert.True(form.IsDisposed);

            // The form export's window runs on its own thread; its bar follows the status and it
            // goes once marked closed.
            ProgressWindow window = ProgressWindow.Show();
            window.UpdateStatus("export", 50);
            Func<Form> moving = () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<ProgressBar>().Any(p => p.Value > 5));
            Form open = null;
            Assert.True(WaitFor(() => (open = moving()) != null));
            window.MarkClosed();
            Assert.True(WaitFor(() => moving() == null));
        }
    }
}
