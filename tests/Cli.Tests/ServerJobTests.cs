using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cli.Tests
{
    /// <summary>
    /// The jobs that go through selrizo-server, run by selrizo-cli's own Main against the stand-in
    /// stubs/selrizo-server on a free port (named in the workspace's config.json). The control pipe
    /// name is machine-wide, so each test checks that no server answers first and stops its own.
    /// </summary>
    public sealed class ServerJobTests : CliProcess, IDisposable
    {
        private static readonly string ServerExe = Path.Combine(Path.GetDirectoryName(Exe), "selrizo-server.exe");
        private const string Layout = "form:\n  name: frmLogin\n  rect: [0, 0, 240, 120]\ncontrols:\n  - {type: Label, name: lblUser, rect: [12, 12, 60, 18], Caption: User}\n  - {type: CommandButton, name: btnOK, rect: [80, 60, 60, 24], Caption: OK}\n";
        private readonly int port = FreePort();
        private Process server;

        public ServerJobTests()
        {
            Write(Path.Combine(".config", "SELRIZO", "config.json"), "{\"McpServerPort\":" + port + "}");
            Write("book.xlsm", "");
            Write(Path.Combine("模块", "Module1.bas"), "Attribute VB_Name = \"Module1\"\r\nPublic Function TestAll() As String\r\nEnd Function\r\n");
            Write(Path.Combine("窗体", "frmLogin", "frmLogin.yaml"), Layout);
            Write(Path.Combine("窗体", "frmLogin", "frmLogin.frm"), "Option Explicit\r\nPrivate Sub btnOK_Click()\r\nEnd Sub\r\n");
            Assert.Null(Control("health"));
        }

        [Fact]
        public void ServiceStatusAndStart_LaunchTheServerBesideTheCli()
        {
            var down = Run("service", "status");
            Assert.Equal(2, down.Code);
            Assert.Equal(JTokenType.Null, JObject.Parse(down.Output)["health"].Type);
            var start = JObject.Parse(Run("service", "start").Output);
            Assert.True((bool)start["started"]);
            Assert.Equal(port, (int)start["health"]["mcpPort"]);
            var status = Run("service", "status");
            Assert.Equal(0, status.Code);
            Assert.Equal((int)start["health"]["serverPid"], (int)JObject.Parse(status.Output)["health"]["serverPid"]);
        }

        [Fact]
        public void AnotherPort_IsNeitherUsedNorTakenOver()
        {
            StartServer();
            string other = (port + 1).ToString();
            Assert.Equal(2, Run("service", "status", "--port", other).Code);
            Assert.Equal(1, Run("service", "start", "--port", other).Code);
            var call = Run("workspace", "status", "--port", other);
            Assert.Equal(1, call.Code);
            Assert.Equal("SERVICE_UNAVAILABLE", (string)Json(call)["errorCode"]);
            Assert.Equal(port, (int)Control("health")["mcpPort"]);
        }

        [Fact]
        public void ServiceRestart_EndsInItsOwnFailureWhereWindowsIdentityIsMissing()
        {
            StartServer();
            string instance = (string)Control("health")["serverInstanceId"];
            var plain = Run("service", "restart");
            Assert.Equal(1, plain.Code);
            Assert.Equal("REQUEST_FAILED", (string)Json(plain)["errorCode"]);
            var forced = Run("service", "restart", "--force");
            Assert.Equal(1, forced.Code);
            Assert.Equal("SERVICE_PREFLIGHT_FAILED", (string)JObject.Parse(forced.Output)["errorCode"]);
            // An --out file left by an earlier run does not stop the restart before it begins.
            Write("old.json", "{}");
            var again = Run("service", "restart", "--force", "--out", "old.json");
            Assert.Equal((string)JObject.Parse(forced.Output)["message"], (string)JObject.Parse(again.Output)["message"]);
            Assert.Equal(instance, (string)Control("health")["serverInstanceId"]);
        }

        [Fact]
        public void ListTools_ShowsTheToolsTheCliCalls()
        {
            StartServer();
            var list = Run("--list-tools");
            Assert.Equal(0, list.Code);
            var names = Json(list)["tools"].Select(t => (string)t["name"]).ToList();
            foreach (string name in new[] { "operation_status", "workspace_status", "run_macro", "list_userforms", "get_userform_yaml", "get_userform_protocol_yaml", "preview_userform_yaml", "get_userform_preview_status", "launch_restart_host", "recover_host_connection" })
                Assert.Contains(name, names);
        }

        [Fact]
        public void ToolCalls_CarryTheWorkspaceContextAndKeepTheirOperationId()
        {
            StartServer();
            var macro = Run("--cli", "run_macro", "macroName=Module1.TestAll", "macroArgs=[1,2]");
            Assert.Equal(1, macro.Code);
            var failed = Json(macro);
            Assert.Equal("HOST_UNAVAILABLE", (string)failed["errorCode"]);
            Assert.Equal("excel", (string)failed["hostType"]);
            Assert.Contains("Module1.bas", (string)failed["message"]);
            var operation = Json(Run("operation", "status", (string)failed["operationId"]));
            Assert.Equal("Module1.TestAll", (string)operation["macroName"]);
            Assert.Equal(new JArray(1, 2), operation["args"]);

            Assert.Equal("MACRO_NOT_FOUND", (string)Json(Run("run_macro", "--json", "{\"macroName\":\"Module1.Missing\"}"))["errorCode"]);
            var workspace = Run("workspace", "status");
            Assert.Equal(0, workspace.Code);
            Assert.Equal("current-directory", (string)Json(workspace)["contextSource"]);
            Write("args.json", "{\"formName\":\"frmLogin\"}");
            Assert.Equal(Layout, (string)Json(Run("--cli", "get_userform_yaml", "--json-file", "args.json", "--detailed-output"))["yaml"]);
            var invalid = Run("--cli", "run_macro", "args=[1]");
            Assert.Equal(1, invalid.Code);
            Assert.Equal("REQUEST_FAILED", (string)Json(invalid)["errorCode"]);
        }

        [Fact]
        public void CallPastItsTimeout_IsUnreachableAndNotRetried()
        {
            StartServer();
            var late = Run("workspace", "status", "--timeout", "1");
            Assert.Equal(2, late.Code);
            Assert.Equal("SERVICE_UNREACHABLE", (string)Json(late)["errorCode"]);
            Assert.True((bool)Json(late)["requestMayHaveBeenSubmitted"]);
        }

        [Fact]
        public void Yaml_ProtocolListDumpRefreshAndStatus()
        {
            StartServer();
            Assert.Contains("CommandButton", (string)Json(Run("yaml", "protocol"))["yaml"]);
            Assert.Equal("frmLogin", (string)Json(Run("yaml", "list"))["forms"][0]["name"]);
            string target = Path.Combine(Dir, "窗体", "frmLogin", "frmLogin.yaml");
            File.Delete(target);
            Assert.Equal(1, Run("yaml", "dump", "frmLogin").Code);
            Write(Path.Combine("窗体", "frmLogin", "frmLogin.yaml"), Layout);
            var dump = Run("yaml", "dump", "frmLogin");
            Assert.Equal(0, dump.Code);
            Assert.Equal(Path.GetFullPath(target), (string)Json(dump)["written"]);
            Assert.Equal(Layout, File.ReadAllText(target));
            Assert.Equal("HOST_UNAVAILABLE", (string)Json(Run("yaml", "refresh", "frmLogin"))["errorCode"]);
            Assert.Equal("OPERATION_NOT_FOUND", (string)Json(Run("yaml", "status", "nosuch"))["errorCode"]);
        }

        [Fact]
        public void YamlPreview_WaitsWhilePreviewingUntilTheEndOrItsTimeout()
        {
            StartServer();
            string file = Path.Combine("窗体", "frmLogin", "frmLogin.yaml");
            var watch = Stopwatch.StartNew();
            var preview = Run("yaml", "preview", file);
            Assert.True(watch.ElapsedMilliseconds >= 1500);
            Assert.Equal(1, preview.Code);
            Assert.Equal("failed", (string)Json(preview)["status"]);
            Assert.Equal(2, (int)Json(preview)["controlCount"]);
            Assert.Equal("failed", (string)Json(Run("yaml", "status", (string)Json(preview)["operationId"]))["status"]);

            var early = Run("yaml", "preview", file, "--timeout", "700");
            Assert.Equal(0, early.Code);
            Assert.Equal("previewing", (string)Json(early)["status"]);
            Assert.Contains("yaml status " + Json(early)["operationId"], (string)Json(early)["message"]);

            var apply = Run("yaml", "apply", file, "--json");
            Assert.Equal(1, apply.Code);
            Assert.Equal("HOST_UNAVAILABLE", (string)Json(apply)["errorCode"]);
            Write("bad.yaml", "form:\n  name: frm Bad\n");
            Assert.Equal("YAML_INVALID", (string)Json(Run("yaml", "preview", "bad.yaml"))["errorCode"]);
        }

        [Fact]
        public void FormTestReport_AcceptsOnlyAConsistentReport()
        {
            var validate = Type.GetType("talrario.FormTestReport, selrizo-cli").GetMethod("Validate", BindingFlags.NonPublic | BindingFlags.Static);
            Func<object, JObject> check = value => (JObject)validate.Invoke(null, new object[] { new JObject { ["success"] = true, ["returnValue"] = value is string text ? text : JsonConvert.SerializeObject(value) } });
            var pass = check(new { success = true, suite = "s", cases = new[] { new { name = "a", passed = true } }, total = 1, passed = 1, failed = 0 });
            Assert.True((bool)pass["success"]);
            Assert.Equal("FORM_TEST_ASSERTION_FAILED", (string)check(new { success = false, suite = "s", cases = new[] { new { name = "a", passed = false } }, total = 1, passed = 0, failed = 1 })["errorCode"]);
            Assert.Equal("FORM_TEST_REPORT_INVALID", (string)check(new { success = true, suite = "s", cases = new[] { new { name = "a", passed = false } }, total = 1, passed = 1, failed = 0 })["errorCode"]);
            Assert.Equal("FORM_TEST_REPORT_INVALID", (string)check("NOT_TESTED: scaffold only")["errorCode"]);
            var notRun = new JObject { ["success"] = false, ["errorCode"] = "HOST_UNAVAILABLE" };
            Assert.Same(notRun, validate.Invoke(null, new object[] { notRun }));
        }

        [Fact]
        public void ToolFailure_CountsOnlyABooleanFalseOrAnMcpError()
        {
            var method = Type.GetType("talrario.Program, selrizo-cli").GetMethod("IsToolFailure", BindingFlags.NonPublic | BindingFlags.Static);
            Func<JObject, bool> failed = result => (bool)method.Invoke(null, new object[] { result });
            Assert.True(failed(null));
            Assert.True(failed(new JObject { ["success"] = false }));
            Assert.False(failed(new JObject { ["success"] = "false" }));
            Assert.True(failed(new JObject { ["success"] = true, ["mcpIsError"] = true }));
            Assert.False(failed(new JObject()));
        }

        [Fact]
        public void VbaUiTestClick_GoesThroughRunMacroOfTheTestModule()
        {
            StartServer();
            Assert.Equal(0, Run("form-test", "prepare", "--form", Path.Combine("窗体", "frmLogin", "frmLogin.frm")).Code);
            var click = Run("vba-uitest", "click", "btnOK");
            Assert.Equal(2, click.Code);
            Assert.Equal("HOST_UNAVAILABLE", (string)Json(click)["status"]);
            Assert.Contains("SELRIZO_UiWrite found in", (string)Json(click)["message"]);
        }

        [Fact]
        public void RestartFile_ReopenResumeAndSilentStopWhereNoOfficeRuns()
        {
            StartServer();
            string excel = Write(Path.Combine("office", "EXCEL.EXE"), "");
            var record = new JObject { ["version"] = 1, ["workspacePath"] = Dir, ["hostFilePath"] = Path.Combine(Dir, "book.xlsm"), ["hostExecutable"] = excel, ["hostSuite"] = "office", ["hostProcessId"] = int.MaxValue, ["hostProcessStartUtcTicks"] = 1L, ["consumed"] = false };
            Write(".selrizo-host-session.json", record.ToString());
            var reopen = Json(Run("restart-file", "--reopen"));
            Assert.Equal("HOST_RESTART_FAILED", (string)reopen["errorCode"]);
            Assert.True((bool)reopen["launchRequested"]);
            Assert.Contains("Launching " + excel, (string)reopen["message"]);
            var consumed = JObject.Parse(File.ReadAllText(Path.Combine(Dir, ".selrizo-host-session.json")));
            Assert.Equal((string)reopen["launchId"], (string)consumed["restartLaunchId"]);

            var resume = Run("restart-file", "--resume", "--connect-timeout-ms", "1000");
            Assert.Equal(1, resume.Code);
            Assert.Equal("connection", (string)Json(resume)["stage"]);
            Assert.Equal("HOST_CONNECTION_FAILED", (string)Json(resume)["errorCode"]);

            Write(".selrizo-host-session.json", record.ToString());
            var silent = Json(Run("restart-file", "--silent"));
            Assert.False((bool)silent["killed"]);
            Assert.True((bool)silent["launchRequested"]);
            Assert.Equal("skipped", (string)silent["save"]["status"]);
        }

        private void StartServer()
        {
            server = Process.Start(new ProcessStartInfo("mono", "\"" + ServerExe + "\" --mcp-port " + port) { UseShellExecute = false });
            for (int i = 0; i < 100 && Control("health") == null; i++) Thread.Sleep(100);
        }

        /// <summary>Stops the server on this test's port, whether the test or the CLI started it.</summary>
        public new void Dispose()
        {
            var health = Control("health");
            if (health != null && (int)health["mcpPort"] == port)
            {
                // An open preview makes the server refuse until its window closes.
                for (int i = 0; i < 25 && (bool?)Control("shutdown_if_idle")?["ok"] == false; i++) Thread.Sleep(200);
                try { using (var process = Process.GetProcessById((int)health["serverPid"])) if (!process.WaitForExit(5000)) process.Kill(); }
                catch (ArgumentException) { }
            }
            if (server != null)
            {
                if (!server.WaitForExit(5000)) server.Kill();
                server.Dispose();
            }
            base.Dispose();
        }

        /// <summary>One request on the control pipe, framed as ServiceCommand frames it; null when none answers.</summary>
        private static JObject Control(string type)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", "selrizo-server-control", PipeDirection.InOut))
                {
                    pipe.Connect(500);
                    byte[] body = Encoding.UTF8.GetBytes(new JObject { ["type"] = type }.ToString());
                    pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
                    pipe.Write(body, 0, body.Length);
                    var reader = new BinaryReader(pipe);
                    return JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is JsonReaderException) { return null; }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }
    }
}
