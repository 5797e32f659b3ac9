using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talrario;
using vba_uitest.Contracts;
using vba_uitest.Runtime;

namespace vba_uitest
{
    /// <summary>
    /// Front end of "vba-uitest". "ribbon ..." goes to RibbonUiTestCommand; form-control requests
    /// (an action with a control path, or --request-file &lt;json&gt;) go through the form's
    /// generated test module via FormUiBridgeClient; "self-test" checks the request handling
    /// locally. Exit codes: 0 success, 2 server offline or tool error, 3 the VBA side ran but did
    /// not confirm, 64 usage error.
    /// </summary>
    internal static class VbaUiTestCommand
    {
        private const int DefaultTimeoutMs = 30000;
        private static readonly string[] Actions = { "click", "set", "select", "geometry" };

        internal static int Run(string[] args, int start)
        {
            if (start >= args.Length || args[start] == "--help" || args[start] == "help")
            {
                Console.WriteLine("selrizo-cli vba-uitest click|set|select|geometry [<控件路径 如 mpMain/Page1/txtName>] [<值>] [--form <窗体名>] [--workspace <dir>] [--index n] [--timeout 30000]");
                Console.WriteLine("selrizo-cli vba-uitest --request-file <request.json>   # {\"action\",\"control\",\"value\",\"index\",\"form\",\"workspace\",\"timeoutMs\"}");
                Console.WriteLine("selrizo-cli vba-uitest ribbon <select-tab|click|highlight> ...   |   selrizo-cli vba-uitest self-test");
                Console.WriteLine("窗体动作经 form-test prepare 生成的 mVBTest_<窗体> 模块执行（需已同步且窗体已加载）；不自动重放。");
                return start >= args.Length ? 64 : 0;
            }
            if (args[start] == "ribbon") return RibbonUiTestCommand.Run(args, start + 1);
            if (args[start] == "self-test") return SelfTest();
            JObject request;
            try { request = Resolve(Parse(args, start)); }
            catch (Exception ex) { return Emit(new JObject { ["ok"] = false, ["branch"] = "form", ["status"] = "invalid_request", ["message"] = ex.Message, ["safeToRetry"] = false }, 64); }
            return Execute(request);
        }

        /// <summary>Reads the request from the command line or from a --request-file and checks its shape.</summary>
        internal static JObject Parse(string[] args, int start)
        {
            if (args[start] == "--request-file")
            {
                if (args.Length != start + 2) throw new ArgumentException("--request-file 需要且只接受一个 JSON 文件路径。");
                return FromJson(File.ReadAllText(args[start + 1], Encoding.UTF8));
            }
            var request = new JObject { ["action"] = args[start] };
            var positional = new List<string>();
            for (int i = start + 1; i < args.Length; i++)
            {
                string name = args[i] == "--form" ? "form" : args[i] == "--workspace" ? "workspace" : args[i] == "--index" ? "index" : args[i] == "--timeout" ? "timeoutMs" : args[i] == "--value" ? "value" : null;
                if (name == null)
                {
                    if (args[i].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("未知参数 " + args[i]);
                    positional.Add(args[i]);
                    continue;
                }
                if (request[name] != null || ++i >= args.Length) throw new ArgumentException("重复参数或缺少值 " + args[i - 1]);
                request[name] = name == "index" || name == "timeoutMs" ? (JToken)ParseInt(args[i], args[i - 1]) : args[i];
            }
            if (positional.Count > 2) throw new ArgumentException("多余参数 " + positional[2]);
            if (positional.Count > 0) request["control"] = positional[0];
            if (positional.Count > 1)
            {
                if (request["value"] != null) throw new ArgumentException("值只能指定一次。");
                request["value"] = positional[1];
            }
            return Check(request);
        }

        internal static JObject FromJson(string json)
        {
            JObject request;
            try { request = JToken.Parse(json) as JObject; }
            catch (JsonReaderException ex) { throw new ArgumentException("请求文件不是有效 JSON：" + ex.Message); }
            if (request == null) throw new ArgumentException("请求文件必须是 JSON 对象。");
            foreach (var key in new[] { "index", "timeoutMs" })
                if (request[key] != null && request[key].Type != JTokenType.Integer) throw new ArgumentException(key + " 必须为整数。");
            return Check(request);
        }

        private static JObject Check(JObject request)
        {
            string action = (string)request["action"];
            if (!Actions.Contains(action)) throw new ArgumentException("动作只支持 " + string.Join("、", Actions) + "。");
            if (action != "geometry" && string.IsNullOrWhiteSpace((string)request["control"])) throw new ArgumentException(action + " 需要控件路径。");
            if (action == "set" && request["value"] == null) throw new ArgumentException("set 需要值。");
            if (action == "select" && request["index"] == null) throw new ArgumentException("select 需要 --index。");
            if ((int?)request["index"] < 0) throw new ArgumentException("--index 不能为负数。");
            if ((int?)request["timeoutMs"] <= 0) throw new ArgumentException("--timeout 必须为正整数。");
            return request;
        }

        /// <summary>
        /// Fills the workspace (from the current directory upward, else the prepared project) and
        /// the form (the only module with a UI adapter when --form is not given).
        /// </summary>
        private static JObject Resolve(JObject request)
        {
            string workspace = (string)request["workspace"] ?? Program.FindWorkspaceRoot(Environment.CurrentDirectory) ?? (string)Program.ReadPreparedProjectContext()?["workspacePath"];
            if (string.IsNullOrWhiteSpace(workspace) || !File.Exists(Path.Combine(workspace, "vba_project.json"))) throw new ArgumentException("请在 VBA 工作区执行或指定 --workspace（需含 vba_project.json）。");
            request["workspace"] = Path.GetFullPath(workspace);
            if (request["form"] == null)
            {
                string modules = Path.Combine(workspace, "模块");
                var forms = (Directory.Exists(modules) ? Directory.GetFiles(modules, "mVBTest_*.bas") : new string[0])
                    .Select(path => Regex.Match(File.ReadAllText(path, Encoding.UTF8), @"' @SELRIZO UiAdapter begin\r?\n' Target form: (\S+)"))
                    .Where(match => match.Success).Select(match => match.Groups[1].Value).ToList();
                if (forms.Count != 1) throw new ArgumentException("无法唯一确定目标窗体（找到 " + forms.Count + " 个 UI 适配模块）；请用 --form 指定。");
                request["form"] = forms[0];
            }
            return request;
        }

        private static int Execute(JObject request)
        {
            string action = (string)request["action"], form = (string)request["form"], workspace = (string)request["workspace"];
            int timeoutMs = (int?)request["timeoutMs"] ?? DefaultTimeoutMs;
            var result = new JObject { ["ok"] = false, ["branch"] = "form", ["action"] = action, ["form"] = form, ["control"] = request["control"], ["safeToRetry"] = false };
            if (action == "geometry")
            {
                try
                {
                    string geometry = FormUiBridgeClient.ReadGeometry(new FormGeometryRequest { WorkspacePath = workspace, FormName = form, TimeoutMs = timeoutMs });
                    if (geometry == null) return Fail(result, "form_bridge_unavailable", "测试模块缺少 SELRIZO_UiGeometry；请先 form-test prepare --form <目标.frm> 并同步 " + FormTestScaffold.ModuleName(form) + "。", 2);
                    JToken parsed;
                    try { parsed = JToken.Parse(geometry); } catch (JsonReaderException) { parsed = geometry; }
                    result["ok"] = true; result["status"] = "completed"; result["geometry"] = parsed;
                    return Emit(result, 0);
                }
                catch (FormGeometryReadException ex)
                {
                    result["operationId"] = ex.OperationId; result["operationState"] = ex.OperationState; result["errorScreenshots"] = new JArray(ex.ErrorScreenshots);
                    return Fail(result, "form_geometry_unconfirmed", ex.Message, ex.OperationState == "completed" ? 3 : 2);
                }
                catch (Exception ex)
                {
                    result["operationId"] = ex.Data["operationId"]?.ToString();
                    return Fail(result, ex is McpOfflineException ? "service_unreachable" : "form_bridge_failed", ex.Message, 2);
                }
            }
            var write = FormUiBridgeClient.Write(new FormControlWrite
            {
                WorkspacePath = workspace, FormName = form, ControlPath = (string)request["control"], Operation = action,
                Value = (string)request["value"] ?? "", Index = (int?)request["index"] ?? 0, TimeoutMs = timeoutMs
            });
            result["operationId"] = write.OperationId; result["operationState"] = write.OperationState; result["errorScreenshots"] = new JArray(write.ErrorScreenshots);
            if (write.Success) { result["ok"] = true; result["status"] = "completed"; return Emit(result, 0); }
            return Fail(result, write.Error?.Code ?? "form_bridge_write_failed", write.Error?.Message, write.OperationState == "completed" ? 3 : 2);
        }

        /// <summary>Runs the request parsing and reply checks on fixed inputs; no service or Office is used.</summary>
        private static int SelfTest()
        {
            var checks = new JArray();
            Check(checks, "parse click", () => { var r = Parse(new[] { "click", "BtnOK" }, 0); return (string)r["action"] == "click" && (string)r["control"] == "BtnOK"; });
            Check(checks, "parse set with value and index", () => { var r = Parse(new[] { "set", "mpMain/Page1/txtName", "张三", "--index", "2", "--form", "frmOrder" }, 0); return (string)r["value"] == "张三" && (int)r["index"] == 2 && (string)r["form"] == "frmOrder"; });
            Check(checks, "reject unknown action", () => Throws(() => Parse(new[] { "drag", "BtnOK" }, 0)));
            Check(checks, "reject click without control", () => Throws(() => Parse(new[] { "click" }, 0)));
            Check(checks, "reject negative index", () => Throws(() => Parse(new[] { "select", "lstItems", "--index", "-1" }, 0)));
            Check(checks, "request file JSON", () => (int)FromJson("{\"action\":\"select\",\"control\":\"lstItems\",\"index\":1}")["index"] == 1 && Throws(() => FromJson("[1]")) && Throws(() => FromJson("{\"action\":\"select\",\"control\":\"x\",\"index\":\"1\"}")));
            Check(checks, "ribbon request", () => (int)RibbonUiTestCommand.Parse(new[] { "click", "--pid", "1", "--tab", "开始", "--button", "粘贴" }, 0)["processId"] == 1 && Throws(() => RibbonUiTestCommand.Parse(new[] { "highlight", "--pid", "1", "--tab", "开始", "--highlight-ms", "50" }, 0)));
            Check(checks, "geometry reply", () => FormUiBridgeClient.ReadGeometryReply(new JObject { ["success"] = true, ["operationState"] = "completed", ["returnValue"] = "{}" }) == "{}"
                && Throws(() => FormUiBridgeClient.ReadGeometryReply(new JObject { ["success"] = true, ["operationState"] = "running", ["returnValue"] = "{}" })));
            bool ok = checks.All(c => (bool)c["passed"]);
            return Emit(new JObject { ["ok"] = ok, ["branch"] = "self-test", ["checks"] = checks }, ok ? 0 : 2);
        }

        private static void Check(JArray checks, string name, Func<bool> test)
        {
            var entry = new JObject { ["name"] = name };
            try { entry["passed"] = test(); }
            catch (Exception ex) { entry["passed"] = false; entry["error"] = ex.Message; }
            checks.Add(entry);
        }

        private static bool Throws(Action action)
        {
            try { action(); return false; }
            catch (ArgumentException) { return true; }
            catch (FormGeometryReadException) { return true; }
        }

        private static int ParseInt(string text, string option)
        {
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new ArgumentException("参数应为整数 " + option);
            return value;
        }

        private static int Fail(JObject result, string code, string message, int exitCode)
        {
            result["status"] = code;
            result["message"] = message;
            return Emit(result, exitCode);
        }

        private static int Emit(JObject result, int exitCode)
        {
            Console.WriteLine(DebugOutput.Present(result).ToString(Formatting.None));
            return exitCode;
        }
    }
}
