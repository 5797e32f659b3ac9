using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cli.Tests
{
    /// <summary>One test per selrizo-cli job that runs without the server, through the program's own start.</summary>
    public sealed class CliJobTests : CliProcess
    {
        private const string Form = "Option Explicit\nPrivate mCount As Long\nDim mNames() As String\n\nPrivate Sub btnSave_Click()\n    mCount = mCount + 1\nEnd Sub\n\nPrivate Sub txtQty_KeyPress(ByVal KeyAscii As MSForms.ReturnInteger)\nEnd Sub\n";

        [Fact]
        public void Help_PrintsUsageAndExitsZero()
        {
            var run = Run("help");
            Assert.Equal(0, run.Code);
            Assert.Contains("selrizo-cli.exe evidence cleanup", run.Output);
            Assert.Equal(0, Run().Code);
        }

        [Fact]
        public void EvidenceCleanup_RemovesOnlyOldEvidenceAndHonoursDryRun()
        {
            File.WriteAllBytes(Path.Combine(Dir, "vbaProject.bin"), new byte[1]);
            foreach (var name in new[] { "old_error.log", "debug.log", "notes.txt", "new_error.log" })
            {
                string path = Write(Path.Combine("VBA_EXPORT_REPO", "reports", name), "x");
                if (name != "new_error.log") File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-30));
            }
            string reports = Path.Combine(Dir, "VBA_EXPORT_REPO", "reports");

            var dry = Json(Run("evidence", "cleanup", "--dry-run"));
            Assert.True((bool)dry["dryRun"]);
            Assert.Equal(new[] { "debug.log", "old_error.log" }, dry["items"].Select(i => Path.GetFileName((string)i)).OrderBy(n => n));
            Assert.Equal(4, Directory.GetFiles(reports).Length);

            var run = Run("evidence", "cleanup", "--workspace", Dir, "--retain-days", "7");
            Assert.Equal(0, run.Code);
            Assert.Equal(2, (int)Json(run)["count"]);
            Assert.Equal(new[] { "new_error.log", "notes.txt" }, Directory.GetFiles(reports).Select(Path.GetFileName).OrderBy(n => n));

            foreach (var bad in new[] { "abc", "0" })
            {
                var failed = Run("evidence", "cleanup", "--retain-days", bad);
                Assert.Equal(1, failed.Code);
                Assert.Equal("REQUEST_FAILED", (string)Json(failed)["errorCode"]);
            }
        }

        [Fact]
        public void Yaml_ValidatesGoodAndBrokenFilesAndSelfTests()
        {
            Write("good.yaml", "form:\n  name: frmA\ncontrols:\n  - {type: Label, name: L1}\n---\nother: 1\n");
            Write("broken.yaml", "form: [unclosed\n");
            var good = Run("yaml", "validate", "good.yaml");
            Assert.Equal(0, good.Code);
            Assert.Equal(2, (int)Json(good)["documents"]);
            var broken = Run("yaml", "validate", "broken.yaml");
            Assert.Equal(1, broken.Code);
            Assert.False((bool)Json(broken)["success"]);
            var self = Run("yaml", "selftest");
            Assert.Equal(0, self.Code);
            Assert.True((bool)Json(self)["ok"]);
        }

        [Fact]
        public void FormTest_InspectsPreparesAndRemovesTheBridge()
        {
            string form = Write(Path.Combine("窗体", "frmOrder", "frmOrder.frm"), Form);

            var inspect = Run("form-test", "inspect", "--form", form, "--result-file", "full.json");
            Assert.Equal(0, inspect.Code);
            var events = Json(inspect)["events"];
            Assert.Equal(new[] { "btnSave_Click", "txtQty_KeyPress" }, events.Select(e => (string)e["name"]));
            Assert.Equal(new[] { true, false }, events.Select(e => (bool)e["supported"]));
            Assert.False((bool)Json(inspect)["state"].Single(s => (string)s["name"] == "mNames")["supported"]);
            Assert.Contains("\"error\":null", File.ReadAllText(Path.Combine(Dir, "full.json")));

            Assert.Equal(0, Run("form-test", "prepare", "--form", form, "--events", "btnSave_Click", "--state", "mCount").Code);
            string prepared = File.ReadAllText(form);
            Assert.Contains("Case \"state:mcount\": SELRIZO_Test_FTRequireArgs vbftArgs, 0: Set SELRIZO_TestBridge = SELRIZO_Test_FTBridgeResult(mCount)", prepared);
            Assert.Contains("Private Function SELRIZO_Test_FTBridgeError(", prepared);
            string module = File.ReadAllText(Path.Combine(Dir, "模块", "mVBTest_frmOrder.bas"));
            Assert.Contains("' @SELRIZO UiAdapter begin\r\n' Target form: frmOrder", module);
            Assert.Contains("Public Function SELRIZO_UiGeometry()", module);

            Assert.Equal(0, Run("form-test", "prepare", "--form", form, "--framework").Code);
            Assert.Contains("Public Function FTReport(", File.ReadAllText(Path.Combine(Dir, "模块", "mSELRIZOFormTest.bas")));

            Assert.Equal(0, Run("form-test", "remove", "--form", form).Code);
            Assert.Equal(Form.TrimEnd(), File.ReadAllText(form).Replace("\r\n", "\n").TrimEnd());
            Assert.Equal(1, Run("form-test", "prepare", "--form", form, "--events", "missing_Click").Code);
        }

        [Fact]
        public void RestartFile_ChecksTheHostRecordWithoutTouchingProcesses()
        {
            Assert.Equal("HOST_RESTART_FAILED", (string)Json(Run("restart-file"))["errorCode"]);
            Write("book.xlsm", "");
            string excel = Write(Path.Combine("office", "EXCEL.EXE"), "x");
            var record = new JObject { ["version"] = 1, ["workspacePath"] = Dir, ["hostFilePath"] = Path.Combine(Dir, "book.xlsm"), ["hostExecutable"] = excel, ["hostSuite"] = "office", ["hostProcessId"] = int.MaxValue, ["hostProcessStartUtcTicks"] = 1L, ["consumed"] = false };
            Write(".selrizo-host-session.json", record.ToString());
            var check = Run("restart-file");
            Assert.Equal(0, check.Code);
            Assert.True((bool)Json(check)["dryRun"]);
            Assert.False((bool)Json(check)["processRunning"]);

            record["consumed"] = true;
            Write(".selrizo-host-session.json", record.ToString());
            var consumed = Run("restart-file", "--force");
            Assert.Equal(1, consumed.Code);
            Assert.Contains("不能再次强杀", (string)Json(consumed)["message"]);
        }

        [Fact]
        public void VbaUiTest_SelfTestsAndAnswersUsageAndRibbonFailures()
        {
            var self = Run("vba-uitest", "self-test");
            Assert.Equal(0, self.Code);
            Assert.True(Json(self)["checks"].All(c => (bool)c["passed"]));
            Assert.Equal(64, Run("vba-uitest", "drag", "BtnOK").Code);
            var ribbon = Run("vba-uitest", "ribbon", "click", "--pid", "1", "--tab", "Home", "--button", "Paste");
            Assert.Equal(2, ribbon.Code);
            Assert.Equal("ribbon", (string)Json(ribbon)["branch"]);
        }
    }
}
