using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using quarerix;
using quarerix.Host;
using Xunit;
using VbeAddIn = Microsoft.Vbe.Interop.AddIn;

namespace AddIn.Tests
{
    // The rules under the host-instance and host-process jobs that run without user32.
    public class HostWindowTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "h12-project-" + Guid.NewGuid().ToString("N"));

        public HostWindowTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Module1.bas"), "Attribute VB_Name = \"Module1\"\r\nSub Main()\r\nEnd Sub\r\n");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static string G(int id)
        {
            return Strings.Get(id);
        }

        private static CommandBarButton Button(VBE vbe, string caption)
        {
            CommandBarPopup menu = vbe.CommandBars[1].Controls.Cast<CommandBarControl>().OfType<CommandBarPopup>().First(c => c.Caption == G(-281307086));
            return menu.Controls.Cast<CommandBarControl>().OfType<CommandBarButton>().First(b => b.Caption == caption);
        }

        [Fact]
        public void StartUpRegistersThisProcessAndUnloadRemovesTheRecord()
        {
            int pid = Process.GetCurrentProcess().Id;
            string record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), G(-281336764), G(-281365638) + pid + G(-281306462));
            VBE vbe = HostProgram.OpenEditor(folder, 4242);
            var connect = new Connect();
            Array custom = new object[0];
            connect.OnConnection(vbe, ext_ConnectMode.ext_cm_Startup, new VbeAddIn(), ref custom);
            JObject written = JObject.Parse(File.ReadAllText(record));
            Assert.Equal(pid, (int)written["Pid"]);
            Assert.Equal(Process.GetCurrentProcess().ProcessName, (string)written["ProcessName"]);
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Assert.False(File.Exists(record));
        }

        // Start-up ends at its manifest check here, so the menu is attached the way OnConnection
        // does after it. No host instance or editor window can be found without user32.
        [Fact]
        public void PinAndDiagnosticsButtonsReachTheirCode()
        {
            VBE vbe = HostProgram.OpenEditor(folder, 4242);
            Connect connect = BehindTheGate.Attach(vbe, setInstance: false);
            Array custom = new object[0];
            try
            {
                // Host window pin: no instance owns the editor window, so the button shows unpinned.
                CommandBarButton mainPin = Button(vbe, "OnMainPinClick");
                mainPin.State = MsoButtonState.msoButtonDown;
                mainPin.Execute();
                Assert.Equal(MsoButtonState.msoButtonUp, mainPin.State);

                // Project pin: the editor window can't be pinned, so the toggle is redrawn unpinned.
                CommandBarButton projectPin = Button(vbe, G(-281297066));
                projectPin.State = MsoButtonState.msoButtonDown;
                projectPin.Caption = G(-281297103);
                projectPin.Execute();
                Assert.Equal(MsoButtonState.msoButtonUp, projectPin.State);
                Assert.Equal(G(-281297066), projectPin.Caption);

                // Diagnostics: the report is shown in its message box.
                string shown = null;
                var closer = new Timer { Interval = 25 };
                closer.Tick += (sender, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == G(-281283595));
                    if (box != null)
                    {
                        shown = box.Text;
                        closer.Stop();
                        box.Close();
                    }
                };
                closer.Start();
                Button(vbe, "OnSecondaryCommand").Execute();
                closer.Dispose();
                Assert.Equal(G(-281283595), shown);
            }
            finally
            {
                connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            }
        }

        // WriteInfoFile names its temp file with a hidden Guid format, so the file itself is not
        // written on this machine; the record it holds is validated here as read back.
        [Fact]
        public void IdentityRecordIsValidatedAgainstWorkspaceDocumentAndParent()
        {
            string workspace = Path.Combine(Path.GetTempPath(), "h12-identity");
            string document = Path.Combine(workspace, "Book1.xlsm");
            string hostDirectory = Path.Combine(Path.GetTempPath(), "h12-host");
            JObject info = new JObject
            {
                [G(-281344729)] = 1,
                [G(-281344727)] = workspace,
                [G(-281344763)] = document,
                [G(-281344784)] = Path.Combine(hostDirectory, G(-281344558)),
                [G(-281344787)] = G(-281344669),
                [G(-281344803)] = 4242,
                [G(-281344823)] = 638000000000000000L,
                [G(-281344884)] = false
            };
            ProcessIdentity.ValidateInfo(info, workspace + Path.DirectorySeparatorChar + ".", document, false);
            Assert.Throws<InvalidOperationException>(() => ProcessIdentity.ValidateInfo(info, workspace, Path.Combine(workspace, "Other.xlsm"), false));

            info[G(-281344884)] = true;
            Assert.Throws<InvalidOperationException>(() => ProcessIdentity.ValidateInfo(info, workspace, document, false));
            ProcessIdentity.ValidateInfo(info, workspace, document, true);

            info[G(-281344803)] = 0;
            Assert.Throws<InvalidOperationException>(() => ProcessIdentity.ValidateInfo(info, workspace, document, true));

            // A host of the second kind carries its parent, which must be the launcher beside it
            // and another process.
            info[G(-281344803)] = 4242;
            info[G(-281344784)] = Path.Combine(hostDirectory, G(-281344625));
            info[G(-281344787)] = G(-281344684);
            JObject parent = new JObject
            {
                [G(-281344784)] = Path.Combine(hostDirectory, G(-281344625)),
                [G(-281344803)] = 4000,
                [G(-281344823)] = 637000000000000000L
            };
            info[G(-281344897)] = parent;
            ProcessIdentity.ValidateInfo(info, workspace, document, true);
            parent[G(-281344803)] = 4242;
            Assert.Throws<InvalidOperationException>(() => ProcessIdentity.ValidateInfo(info, workspace, document, true));
            parent[G(-281344803)] = 4000;
            parent[G(-281344784)] = Path.Combine(workspace, G(-281344625));
            Assert.Throws<InvalidOperationException>(() => ProcessIdentity.ValidateInfo(info, workspace, document, true));
        }

        [Fact]
        public void InstanceCacheKeepsDocumentsByNormalizedPathUntilRemovedOrFlushed()
        {
            FakeApplication application = new FakeApplication();
            application.Workbooks.Add(new FakeWorkbook("Book1.xlsm", "/Data/Book1.xlsm", "Sheet1", "$A$1:$B$2"));
            application.Workbooks.Add(new FakeWorkbook("Book2.xlsm", "/Data/Book2.xlsm", "Sheet2", "$C$3"));
            List<DynamicCallSiteCache.CacheEntry> entries;
            DynamicCallSiteCache.EnableCache();
            try
            {
                entries = DynamicCallSiteCache.GetEntries(new DynamicCallSiteCache.CacheEntry { Application = application });
                Assert.Equal(new[] { "/data/book1.xlsm", "/data/book2.xlsm" }, entries.ConvertAll(e => e.Key).ToArray());
                Assert.Equal("Sheet1", entries[0].SheetName);
                Assert.Equal("$A$1:$B$2", entries[0].Address);

                // A document closed in the host is dropped under any spelling of its path.
                DynamicCallSiteCache.RemoveEntry("  /DATA/book1.XLSM ");
                Assert.Null((object)entries[0].Source);
                Assert.NotNull((object)entries[1].Source);
            }
            finally
            {
                DynamicCallSiteCache.DisableCache();
            }
            // Unload flushes the rest.
            Assert.Null((object)entries[1].Source);
        }

        // RUN_MACRO's run of a macro in an instance found by window (not reachable here: the lookup
        // needs user32), on an application object that runs macros itself.
        [Fact]
        public void MacroRunPassesArgumentsAndReportsTheMacrosOwnError()
        {
            FakeApplication application = new FakeApplication();
            DynamicCallSites5.ContextState context = new DynamicCallSites5.ContextState { PrimaryValue = application };
            Dictionary<string, object> ran = DynamicCallSites5.ExecuteMacroAndCollectDialogs(context, null, "Module1.Main", new List<object> { 7, "x" });
            Assert.True((bool)ran[G(-281345495)]);
            Assert.Equal("Module1.Main|7|x", application.LastRun);

            Dictionary<string, object> failed = DynamicCallSites5.ExecuteMacroAndCollectDialogs(context, null, "Module1.Fails", new List<object> { 7, "x" });
            Assert.False((bool)failed[G(-281345495)]);
            Assert.EndsWith("Type mismatch", (string)failed[G(-281342616)]);
            Assert.Empty((List<ErrorPromptModel>)failed["dialogs"]);
        }

        public class FakeApplication
        {
            public List<FakeWorkbook> Workbooks { get; } = new List<FakeWorkbook>();

            public string LastRun;

            public void Run(string macro, object first, object second)
            {
                if (macro == "Module1.Fails")
                {
                    throw new InvalidOperationException("Type mismatch");
                }
                LastRun = macro + "|" + first + "|" + second;
            }
        }

        public class FakeWorkbook
        {
            public FakeWorkbook(string name, string fullName, string sheet, string address)
            {
                Name = name;
                FullName = fullName;
                ActiveSheet = new FakeSheet { Name = sheet };
                Windows = new Dictionary<int, FakeWindow> { [1] = new FakeWindow { Selection = new FakeRange { Address = address } } };
            }

            public string Name { get; }
            public string FullName { get; }
            public FakeSheet ActiveSheet { get; }
            public Dictionary<int, FakeWindow> Windows { get; }
        }

        public class FakeSheet
        {
            public string Name { get; set; }
        }

        public class FakeWindow
        {
            public FakeRange Selection { get; set; }
        }

        public class FakeRange
        {
            public string Address { get; set; }
        }
    }
}
