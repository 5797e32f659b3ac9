using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;
using quarerix;
using quarerix.Host;
using Xunit;
using VbeAddIn = Microsoft.Vbe.Interop.AddIn;

namespace AddIn.Tests
{
    // The add-in's start and stop on the stand-in VBE.
    public class LifecycleTests : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "l5-project-" + Guid.NewGuid().ToString("N"));

        public LifecycleTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Module1.bas"), "Attribute VB_Name = \"Module1\"\r\nSub Main()\r\nEnd Sub\r\n");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static object Get(Connect connect, string name)
        {
            return typeof(Connect).GetField(name, Members).GetValue(connect);
        }

        private static object Call(Connect connect, string name, params object[] arguments)
        {
            return typeof(Connect).GetMethod(name, Members, null, arguments.Select(a => a.GetType()).ToArray(), null).Invoke(connect, arguments);
        }

        private static CommandBarPopup FindMenu(VBE vbe)
        {
            return vbe.CommandBars[1].Controls.Cast<CommandBarControl>().OfType<CommandBarPopup>().FirstOrDefault(c => c.Caption == Strings.Get(-281307086));
        }

        [Fact]
        public void StartupEndsAtTheManifestCheckWithoutMenuOrServicesAndUnloadsCleanly()
        {
            VBE vbe = HostProgram.OpenEditor(folder, 1);
            var connect = new Connect();
            Array custom = new object[0];
            connect.OnConnection(vbe, ext_ConnectMode.ext_cm_Startup, new VbeAddIn(), ref custom);

            Assert.True((bool)Get(connect, "hasInitError"));
            Assert.Null(FindMenu(vbe));
            Assert.Null(Get(connect, "Bridge"));
            Assert.Null(Get(connect, "Host"));
            Assert.Null(Get(connect, "HostConnection"));

            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Assert.Null(Connect.GetInstance());
            Assert.Null(Get(connect, "vbe"));
        }

        [Fact]
        public async Task BehindTheCheckTheMenuReachesEachHandlerAndServicesStartAndStop()
        {
            VBE vbe = HostProgram.OpenEditor(folder, 1);
            Connect connect = BehindTheGate.Attach(vbe);
            Array custom = new object[0];
            var settings = quarerix.UserConfig.AppSettings.Instance;
            bool autoCheckUpdate = settings.AutoCheckUpdate;
            int syncPort = settings.SyncServerPort;
            try
            {
                CommandBarPopup menu = FindMenu(vbe);
                Assert.NotNull(menu);
                var targets = menu.Controls.Cast<CommandBarButton>().Select(BehindTheGate.ClickTarget).ToList();
                foreach (string handler in new[] { "HandleOpenButtonClick", "HandleButtonClick", "ExportActiveModule", "ImportModuleFile2", "SyncActiveModule", "ExportModules", "ExportModulesToFile", "OnExportClick", "ToggleServer", "OnPrimaryCommand", "OnSecondaryCommand", "OnShowConfigClick", "OnToggleMouseHoverClick", "OnConnectClick", "OnDisconnectClick", "OnProjectPinClick", "OnOverlayPinClick", "OnMainPinClick", "OnCommandOneClick", "OnCommandTwoClick", "OnCommandThreeClick", "OnCommandFourClick", "ShowInfoMessage" })
                {
                    Assert.Contains(handler, targets);
                }
                Assert.Equal(5, targets.Count(t => t == "OnMenuButtonClick"));
                Assert.Equal("OnProjectPinClick", BehindTheGate.ClickTarget((CommandBarButton)Get(connect, "toggleButton")));

                // A press reaches its handler: the overlay pin flips its setting and its button
                // (pressed twice, so the setting ends as it was).
                var overlayPin = (CommandBarButton)Get(connect, "OverlayPinButton");
                MsoButtonState before = overlayPin.State;
                overlayPin.Execute();
                Assert.NotEqual(before, overlayPin.State);
                overlayPin.Execute();
                Assert.Equal(before, overlayPin.State);

                // The start-up update check (WindowTests' job) opens its own window thread: kept out here.
                settings.AutoCheckUpdate = false;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                settings.SyncServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                await (Task)Call(connect, "RunStartupAsync", CancellationToken.None);
                var bridge = (ComponentExporter)Get(connect, "Bridge");
                var server = (WebSocketBridge)Get(connect, "HostConnection");
                Assert.NotNull(bridge);
                Assert.True(server.IsRunning());
                Assert.NotNull(Get(connect, "Monitor"));
                Assert.NotNull(Get(connect, "heartbeatTimer"));
                Assert.NotNull(Get(connect, "guardTimer"));

                connect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
                Assert.Null(FindMenu(vbe));
                Assert.False(bridge.IsRunning());
                Assert.False(overlayPin.Enabled);
                Assert.Null(Get(connect, "OverlayPinButton"));
                Assert.False(server.IsRunning());
                Assert.Null(Get(connect, "Bridge"));
                Assert.Null(Get(connect, "heartbeatTimer"));
                Assert.Null(Connect.GetInstance());
            }
            finally
            {
                connect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
                settings.AutoCheckUpdate = autoCheckUpdate;
                settings.SyncServerPort = syncPort;
            }
        }

        [Fact]
        public void ServiceToggleStartsTheStoppedServiceAndTheNextPressStopsIt()
        {
            VBE vbe = HostProgram.OpenEditor(folder, 1);
            Connect connect = BehindTheGate.Attach(vbe);
            Array custom = new object[0];
            try
            {
                // Nothing started at start-up (as with AutoStartServices off): the first press starts.
                CommandBarButton toggle = BehindTheGate.MenuButton(vbe, "ToggleServer");
                Assert.Equal(new[] { Strings.dkd(-281391104) }, ModuleSyncTests.PressClosingDialogs(toggle));
                var bridge = (ComponentExporter)Get(connect, "Bridge");
                Assert.True(bridge.IsRunning());
                Assert.Equal(new[] { Strings.dkd(-281391085) }, ModuleSyncTests.PressClosingDialogs(toggle));
                Assert.False(bridge.IsRunning());
            }
            finally
            {
                connect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
            }
        }
    }
}
