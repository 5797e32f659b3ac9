/*
 * Runs a command-line client that turns arguments into tool calls on a local MCP service and
 * prints each result as JSON. Main picks a subcommand; the generic path (CallTool) parses options
 * and key=value pairs into a JObject, adjusts them for the named tool, and adds workspace context
 * found by walking up from the current directory to a vba_project.json or, failing that, from a
 * prepared context file. It then makes sure the service is running, sends the call, and writes the
 * JSON to stdout or to an --out file. The exit code comes from the result. The yaml subcommands
 * either parse YAML locally or call the service, and a preview is polled until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using global::vba_uitest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using YamlDotNet.RepresentationModel;

namespace talrario
{
    internal static class Program
    {
        /// <summary>
        /// Port used when the config file is missing or unreadable, or when its McpServerPort is
        /// not positive.
        /// </summary>
        private const int DefaultMcpPort = 8766;
        /// <summary>
        /// Default timeout for each request, 300000 ms (five minutes). Every wait for service
        /// startup is capped at 15000 ms through Math.Min, whatever this value is.
        /// </summary>
        private const int DefaultTimeoutMs = 300000;
        /// <summary>
        /// Name of the prepared context file in the application-data folder. It is read only when
        /// no workspace is found above the current directory, and the TALRARIO_CONTEXT_PATH
        /// environment variable can replace its whole path.
        /// </summary>
        private const string PreparedContextFileName = "cli-project-context.json";

        [STAThread]
        private static int Main(string[] args)
        {
            // Both encodings are UTF-8 without a byte-order mark, so JSON written to stdout does
            // not start with BOM bytes. Setting them can fail on some consoles, and the empty
            // catch keeps that from stopping the command.
            try
            {
                Console.OutputEncoding = new UTF8Encoding(false);
                Console.InputEncoding = new UTF8Encoding(false);
            }
            catch
            {
            }

            try
            {
                // The array Configure returns replaces args. Every later check, including the
                // --out scan in EmitUnhandledFailure, sees that array.
                args = DebugOutput.Configure(args);
                // Evidence cleanup is handled before the help check and parses its own options. An
                // unknown token, or a --retain-days value int.Parse rejects, throws, and Main
                // reports it as REQUEST_FAILED with exit 1. Example: "evidence cleanup
                // --retain-days 3 --dry-run" gives retainDays 3 and dryRun true, with the
                // workspace left as the current directory.
                if (args != null && args.Length >= 2 && EqualsArg(args[0], "evidence") && EqualsArg(args[1], "cleanup"))
                {
                    string workspace = Environment.CurrentDirectory;
                    int retainDays = 7;
                    bool dryRun = false;
                    for (int i = 2; i < args.Length; i++)
                    {
                        if (EqualsArg(args[i], "--workspace") && i + 1 < args.Length) workspace = args[++i];
                        else if (EqualsArg(args[i], "--retain-days") && i + 1 < args.Length) retainDays = int.Parse(args[++i], CultureInfo.InvariantCulture);
                        else if (EqualsArg(args[i], "--dry-run")) dryRun = true;
                        else throw new ArgumentException("未知清理参数: " + args[i]);
                    }
                    // The items come back with a Count and are printed as one compact JSON line.
                    // The exit code is 0 however many items there are.
                    var items = SELRIZO.Shared.VbaErrorEvidenceStore.Cleanup(workspace, retainDays, dryRun);
                    Console.WriteLine(JsonConvert.SerializeObject(new { success = true, dryRun = dryRun, retainDays = retainDays, items = items, count = items.Count }));
                    return 0;
                }
                if (args == null || args.Length == 0 || IsHelp(args[0]))
                {
                    WriteHelp();
                    return 0;
                }

                // Fixed subcommand words are checked before the generic tool path. A tool whose
                // name matches one of them can still be reached with "--cli <name>", because the
                // --cli branch never looks at these words.
                if (EqualsArg(args[0], "yaml")) return RunYaml(args);
                if (EqualsArg(args[0], "form-test")) return FormTestCommand.Run(args.Skip(1).ToArray());
                // The internal worker runs only when exactly one further argument follows. With
                // any other count the word falls through to CallTool and is treated as a tool
                // name.
                if (EqualsArg(args[0], "__restart-save-worker") && args.Length == 2) return RestartSaveWorker.Run(args[1]);
                if (EqualsArg(args[0], "restart-file")) return RestartFileCommand.Run(args.Skip(1).ToArray());
                // 兼容说明文档中的“vba_uitest”写法。
                if (EqualsArg(args[0], "vba-uitest") || EqualsArg(args[0], "vba_uitest")) return VbaUiTestCommand.Run(args, 1);
                // The service subcommand receives the configured port as its default; it handles
                // any --port itself.
                if (EqualsArg(args[0], "service")) return ServiceCommand.Run(args, 1, ReadConfiguredMcpPort());
                // "operation status <id>" becomes an operation_status tool call. Example:
                // "operation status abc --out r.json" becomes ["operation_status",
                // "operationId=abc", "--out", "r.json"], so the trailing options still reach
                // ParseToolArguments.
                if (EqualsArg(args[0], "operation") && args.Length >= 3 && EqualsArg(args[1], "status"))
                {
                    return CallTool(new[] { "operation_status", "operationId=" + args[2] }.Concat(args.Skip(3)).ToArray(), 0);
                }
                // Without the word "status", "workspace" falls through to the generic path as a
                // tool name.
                if (EqualsArg(args[0], "workspace") && args.Length >= 2 && EqualsArg(args[1], "status"))
                {
                    return CallTool(new[] { "workspace_status" }.Concat(args.Skip(2)).ToArray(), 0);
                }

                if (EqualsArg(args[0], "--list-tools") || EqualsArg(args[0], "list-tools"))
                {
                    return ListTools(args, 1);
                }

                // With --cli the tool name is at index 1; otherwise the first argument itself is
                // the tool name.
                if (EqualsArg(args[0], "--cli"))
                {
                    return CallTool(args, 1);
                }

                return CallTool(args, 0);
            }
            catch (McpOfflineException ex)
            {
                EmitUnhandledFailure(args, "SERVICE_UNREACHABLE", ex);
                return 2;
            }
            catch (Exception ex)
            {
                EmitUnhandledFailure(args, "REQUEST_FAILED", ex);
                return 1;
            }
        }

        /// <summary>
        /// Scans the raw arguments again for --out, in both "--out path" and "--out=path" forms,
        /// because the exception may have been thrown before any parser recorded an output path.
        /// The last occurrence wins. The operationId is taken from the exception's Data only if the
        /// thrower put one there. If even the JSON cannot be written, both messages go to stderr
        /// instead.
        /// </summary>
        private static void EmitUnhandledFailure(string[] args, string code, Exception ex)
        {
            string outPath = null;
            for (int i = 0; args != null && i < args.Length; i++)
            {
                if (EqualsArg(args[i], "--out") && i + 1 < args.Length) outPath = args[++i];
                else if (args[i].StartsWith("--out=", StringComparison.OrdinalIgnoreCase)) outPath = args[i].Substring(6);
            }
            try
            {
                EmitJson(new JObject
                {
                    ["success"] = false,
                    ["errorCode"] = code,
                    ["message"] = ex.Message,
                    ["safeToRetry"] = false,
                    ["operationId"] = ex.Data["operationId"]?.ToString()
                }, outPath);
            }
            catch (Exception emitEx) { Console.Error.WriteLine("[ERROR] " + ex.Message + "; 无法写入结果: " + emitEx.Message); }
        }

        /// <summary>
        /// Accepts only the common options; any other token throws from ParseCommonOptions. The
        /// result is emitted without the IsToolFailure check, so this command returns EmitJson's
        /// code, which is 0, whenever the service answers.
        /// </summary>
        private static int ListTools(string[] args, int start)
        {
            var parsed = ParseCommonOptions(args, start);
            var startup = ServiceCommand.EnsureRunning(parsed.McpPort, Math.Min(parsed.TimeoutMs, 15000));
            // A failed startup is reported with requestSubmitted false, because no tool call was
            // sent. The exit code is whatever the startup result carries.
            if (!startup.Success)
            {
                EmitJson(new JObject { ["success"] = false, ["message"] = startup.Message, ["requestSubmitted"] = false }, parsed.OutputPath);
                return startup.FailureExitCode;
            }
            using (var client = new McpClient(parsed.McpPort))
            {
                var result = client.ListTools(parsed.TimeoutMs);
                return EmitJson(result, parsed.OutputPath);
            }
        }

        /// <summary>
        /// Builds the same argument array a user would type for run_macro. FormTestReport.Validate
        /// is passed as the transform, so it reshapes the service result before output and before
        /// the failure check that sets the exit code.
        /// </summary>
        internal static int RunFormTest(string macro, string[] options)
        {
            return CallTool(new[] { "run_macro", "macroName=" + macro }.Concat(options).ToArray(), 0, FormTestReport.Validate);
        }
        /// <summary>
        /// Serves callers that already know the workspace and want the result object back rather
        /// than printed. It throws if vba_project.json is missing, is not valid JSON, or has no
        /// HostFile. It always uses the configured port, because there are no command-line
        /// overrides here. A failed startup is returned as a success=false object, not thrown.
        /// </summary>
        internal static JObject CallFormUiMacro(string workspace, JObject arguments, int timeoutMs)
        {
            string projectPath = Path.Combine(workspace, "vba_project.json");
            var project = JObject.Parse(File.ReadAllText(projectPath, Encoding.UTF8));
            string hostFile = (string)project["HostFile"] ?? string.Empty;
            if (string.IsNullOrWhiteSpace(hostFile)) throw new ArgumentException("工作区缺少 HostFile。");
            string hostType = NormalizeHostType((string)project["HostType"], hostFile);
            AttachExplicitHostArguments("run_macro", arguments, hostFile, hostType);
            // Unlike AttachWorkspaceContext, this replaces any context object the caller put in
            // arguments and marks the source as a background write from a user form.
            arguments["_selrizoContext"] = new JObject { ["source"] = "userform-background-write", ["workspacePath"] = workspace, ["projectJsonPath"] = projectPath, ["hostFilePath"] = hostFile, ["hostType"] = hostType };
            int mcpPort = ReadConfiguredMcpPort();
            var startup = ServiceCommand.EnsureRunning(mcpPort, Math.Min(timeoutMs, 15000));
            if (!startup.Success) return new JObject { ["success"] = false, ["message"] = startup.Message, ["requestSubmitted"] = false };
            using (var client = new McpClient(mcpPort)) return client.CallTool("run_macro", arguments, timeoutMs);
        }

        /// <summary>
        /// A missing tool name prints help and returns 1, while an explicit help word returns 0.
        /// The order matters. Arguments are parsed, then adjusted per tool (which may read a YAML
        /// file), then given workspace context. The evidence cleanup check runs next, and only then
        /// does the service start. Parse, file and JSON errors in these steps are not caught here,
        /// so they reach Main's REQUEST_FAILED handler.
        /// </summary>
        private static int CallTool(string[] args, int toolIndex, Func<JObject, JObject> transform = null)
        {
            if (args.Length <= toolIndex || string.IsNullOrWhiteSpace(args[toolIndex]) || IsHelp(args[toolIndex]))
            {
                WriteHelp();
                return args.Length <= toolIndex ? 1 : 0;
            }

            string toolName = args[toolIndex];
            var parsed = ParseToolArguments(args, toolIndex + 1);
            NormalizeToolArguments(toolName, parsed);
            AttachWorkspaceContext(toolName, parsed.Arguments);
            // The cleanup workspace is taken first from the attached context, then from an
            // explicit workspacePath argument, then from the directory walk. The walk may return
            // null when no vba_project.json is found.
            SELRIZO.Shared.VbaErrorEvidenceStore.CleanupIfDue((string)parsed.Arguments["_selrizoContext"]?["workspacePath"] ?? (string)parsed.Arguments["workspacePath"] ?? FindWorkspaceRoot(Environment.CurrentDirectory));
            var startup = ServiceCommand.EnsureRunning(parsed.McpPort, Math.Min(parsed.TimeoutMs, 15000));
            if (!startup.Success)
            {
                EmitJson(new JObject { ["success"] = false, ["errorCode"] = "SERVICE_UNAVAILABLE", ["message"] = startup.Message, ["requestSubmitted"] = false }, parsed.OutputPath);
                return startup.FailureExitCode;
            }
            using (var client = new McpClient(parsed.McpPort))
            {
                JObject result;
                try
                {
                    // Both catch blocks report the request as possibly submitted and not safe to
                    // retry, because the service may already have acted before the connection
                    // failed. Exit 2 marks an unreachable service and exit 1 any other failure.
                    result = client.CallTool(toolName, parsed.Arguments, parsed.TimeoutMs);
                }
                catch (McpOfflineException ex)
                {
                    EmitJson(new JObject { ["success"] = false, ["errorCode"] = "SERVICE_UNREACHABLE", ["message"] = "服务接口不可达或请求中断；不会自动重试。请检查 service status；不能仅据此判定服务崩溃。", ["requestMayHaveBeenSubmitted"] = true, ["safeToRetry"] = false, ["operationId"] = ex.Data["operationId"]?.ToString() }, parsed.OutputPath);
                    return 2;
                }
                catch (Exception ex)
                {
                    EmitJson(new JObject { ["success"] = false, ["errorCode"] = "REQUEST_FAILED", ["message"] = ex.Message, ["requestMayHaveBeenSubmitted"] = true, ["retryPerformed"] = false, ["safeToRetry"] = false, ["operationId"] = ex.Data["operationId"]?.ToString() }, parsed.OutputPath);
                    return 1;
                }
                // The transform runs before both output and the failure check, so it can change
                // what is printed and the exit code.
                if (transform != null) result = transform(result);
                int emitCode = EmitJson(result, parsed.OutputPath);
                if (emitCode != 0) return emitCode;
                return IsToolFailure(result) ? 1 : 0;
            }
        }

        /// <summary>
        /// A null result counts as failure. "success" counts only when it is a real JSON boolean
        /// false, so a missing key or the string "false" does not fail the call. A true mcpIsError
        /// also counts as failure.
        /// </summary>
        private static bool IsToolFailure(JObject result)
        {
            if (result == null) return true;
            if (result["success"]?.Type == JTokenType.Boolean && !result["success"].Value<bool>()) return true;
            return result["mcpIsError"] != null && result["mcpIsError"].Value<bool>();
        }

        /// <summary>
        /// Starts from the configured port and the five-minute default timeout. It then accepts
        /// only the four options, and a later repeat overrides an earlier one. --mcp-port is an
        /// alias of --port, which is why its error message names --port. Called with an empty
        /// array, it just builds those defaults.
        /// </summary>
        private static ParsedArgs ParseCommonOptions(string[] args, int start)
        {
            var parsed = new ParsedArgs
            {
                McpPort = ReadConfiguredMcpPort(),
                TimeoutMs = DefaultTimeoutMs,
                Arguments = new JObject()
            };

            for (int i = start; i < args.Length; i++)
            {
                string value;
                if (ReadOptionValue(args, ref i, "--port", out value))
                {
                    parsed.McpPort = ParsePositiveInt(value, "--port");
                    continue;
                }

                if (ReadOptionValue(args, ref i, "--timeout", out value))
                {
                    parsed.TimeoutMs = ParsePositiveInt(value, "--timeout");
                    continue;
                }

                if (ReadOptionValue(args, ref i, "--out", out value))
                {
                    parsed.OutputPath = value;
                    continue;
                }

                if (ReadOptionValue(args, ref i, "--mcp-port", out value))
                {
                    parsed.McpPort = ParsePositiveInt(value, "--port");
                    continue;
                }

                throw new InvalidOperationException("Unknown option: " + args[i]);
            }

            return parsed;
        }

        /// <summary>
        /// Each token is an option, a JSON object to merge, a bare YAML path or key=value, tried in
        /// that order. Merges and key=value assignments apply in command-line order, so later keys
        /// win. Example: "--json {\"a\":1} a=2" ends with a=2, and the reversed order ends with
        /// a=1.
        /// </summary>
        private static ParsedArgs ParseToolArguments(string[] args, int start)
        {
            var parsed = ParseCommonOptions(Array.Empty<string>(), 0);
            for (int i = start; i < args.Length; i++)
            {
                string raw = args[i] ?? string.Empty;
                string value;

                // ReadOptionValue moves i past the value only when it matches. When the first call
                // fails, i is unchanged for the second call.
                if (ReadOptionValue(args, ref i, "--port", out value) || ReadOptionValue(args, ref i, "--mcp-port", out value))
                {
                    parsed.McpPort = ParsePositiveInt(value, "--port");
                    continue;
                }

                if (ReadOptionValue(args, ref i, "--timeout", out value))
                {
                    parsed.TimeoutMs = ParsePositiveInt(value, "--timeout");
                    continue;
                }

                if (ReadOptionValue(args, ref i, "--out", out value))
                {
                    parsed.OutputPath = value;
                    continue;
                }

                if (ReadOptionValue(args, ref i, "--json", out value) || ReadOptionValue(args, ref i, "--args-json", out value))
                {
                    MergeObject(parsed.Arguments, ParseObject(value, "--json"));
                    continue;
                }

                if (ReadOptionValue(args, ref i, "--json-file", out value) || ReadOptionValue(args, ref i, "--args-file", out value))
                {
                    MergeObject(parsed.Arguments, ParseObject(File.ReadAllText(value, Encoding.UTF8), "--json-file"));
                    continue;
                }

                // A bare .yaml or .yml token is taken as yamlPath only if neither yamlPath nor
                // yaml is already set. A second bare path then has no '=' and throws below.
                if (raw.IndexOf('=') < 0 && IsLikelyYamlFile(raw) && !parsed.Arguments.ContainsKey("yamlPath") && !parsed.Arguments.ContainsKey("yaml"))
                {
                    parsed.Arguments["yamlPath"] = raw;
                    continue;
                }

                // Splitting at the first '=' keeps later '=' signs in the value, so "a=b=c" gives
                // key a and value "b=c". A separator at position 0 or missing rejects the token,
                // which covers "=x" and any unrecognised option without a value.
                int separator = raw.IndexOf('=');
                if (separator <= 0) throw new InvalidOperationException("Expected key=value or option, got: " + raw);
                string key = raw.Substring(0, separator).Trim();
                if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Argument key cannot be empty.");
                parsed.Arguments[key] = ParseScalarOrJson(raw.Substring(separator + 1));
            }

            return parsed;
        }

        /// <summary>
        /// Only run_macro and the two user-form YAML tools are changed; every other tool's
        /// arguments pass through untouched.
        /// </summary>
        private static void NormalizeToolArguments(string toolName, ParsedArgs parsed)
        {
            if (EqualsArg(toolName, "run_macro"))
            {
                NormalizeRunMacroArguments(parsed);
                return;
            }
            if (!EqualsArg(toolName, "preview_userform_yaml") && !EqualsArg(toolName, "apply_userform_yaml")) return;

            // The path is looked up under yamlPath, then path, then file, and the first non-blank
            // value wins. The file's text is sent as yaml, and yamlPath is made absolute against
            // the current directory, so the service gets both the content and a full path. A
            // missing file throws before the service is contacted.
            string yamlPath = parsed.Arguments["yamlPath"]?.ToString();
            if (string.IsNullOrWhiteSpace(yamlPath)) yamlPath = parsed.Arguments["path"]?.ToString();
            if (string.IsNullOrWhiteSpace(yamlPath) && parsed.Arguments["file"] != null) yamlPath = parsed.Arguments["file"]?.ToString();
            if (string.IsNullOrWhiteSpace(yamlPath)) return;

            if (!File.Exists(yamlPath)) throw new FileNotFoundException("YAML file not found.", yamlPath);
            parsed.Arguments["yaml"] = File.ReadAllText(yamlPath, Encoding.UTF8);
            parsed.Arguments["yamlPath"] = Path.GetFullPath(yamlPath);
            // For apply, skip_preview defaults to true but any value the caller passed, even
            // false, is kept.
            if (EqualsArg(toolName, "apply_userform_yaml") && parsed.Arguments["skip_preview"] == null)
            {
                parsed.Arguments["skip_preview"] = true;
            }
        }

        /// <summary>
        /// An explicit args key always wins, and macroArgs is preferred over macroArg. A non-array
        /// value is wrapped in a one-element array. Example: macroArg=5 becomes args [5], while
        /// macroArgs=[1,2] is used as the array itself. The compatibility keys are then removed so
        /// only args is sent.
        /// </summary>
        private static void NormalizeRunMacroArguments(ParsedArgs parsed)
        {
            if (parsed?.Arguments == null || parsed.Arguments["args"] != null) return;
            var compatibilityArg = parsed.Arguments["macroArgs"] ?? parsed.Arguments["macroArg"];
            if (compatibilityArg == null) return;

            // 低层 CLI 协议使用顶层 args；不要继续依赖 --json-file 等间接路径做参数归一。
            parsed.Arguments["args"] = compatibilityArg as JArray ?? new JArray(compatibilityArg);
            parsed.Arguments.Remove("macroArgs");
            parsed.Arguments.Remove("macroArg");
        }

        /// <summary>
        /// Does nothing if context is already present. The workspace comes from the nearest
        /// vba_project.json above the current directory, or else from the prepared context file.
        /// Any error reading the project file leaves arguments unchanged, because the catch is
        /// empty. A project without a HostFile also adds nothing.
        /// </summary>
        private static void AttachWorkspaceContext(string toolName, JObject arguments)
        {
            if (arguments == null || arguments["_selrizoContext"] != null) return;

            string workspacePath = FindWorkspaceRoot(Environment.CurrentDirectory);
            string source = "current-directory";
            JObject prepared = null;
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                prepared = ReadPreparedProjectContext();
                workspacePath = prepared?["workspacePath"]?.ToString();
                source = "prepared-project";
            }
            if (string.IsNullOrWhiteSpace(workspacePath)) return;

            string projectJson = Path.Combine(workspacePath, "vba_project.json");
            try
            {
                var project = JObject.Parse(File.ReadAllText(projectJson, Encoding.UTF8));
                string hostFile = project["HostFile"]?.ToString();
                if (string.IsNullOrWhiteSpace(hostFile)) return;
                string hostType = project["HostType"]?.ToString();
                string normalizedHost = NormalizeHostType(hostType, hostFile);
                string explicitHost = ExplicitHostArgument(arguments);
                // This check applies only to a workspace from the prepared file. If the caller
                // named a different host file explicitly, the full paths are compared without
                // regard to case and no context is attached, so that workspace is not paired with
                // another document. A workspace found from the current directory skips the check.
                if (source == "prepared-project" && !string.IsNullOrWhiteSpace(explicitHost)
                    && !string.Equals(Path.GetFullPath(explicitHost), Path.GetFullPath(hostFile), StringComparison.OrdinalIgnoreCase))
                    return;

                // Host path arguments are filled in even before the context object is written. For
                // tools outside NeedsVbaProjectContext no path is added, but the context object is
                // still attached.
                AttachExplicitHostArguments(toolName, arguments, hostFile, normalizedHost);

                arguments["_selrizoContext"] = new JObject
                {
                    ["source"] = source,
                    ["workspacePath"] = workspacePath,
                    ["projectJsonPath"] = projectJson,
                    ["hostFilePath"] = hostFile,
                    ["hostType"] = normalizedHost ?? hostType,
                    ["preparedBy"] = prepared?["preparedBy"],
                    ["preparedAtUtc"] = prepared?["updatedAtUtc"]
                };
            }
            catch { }
        }

        /// <summary>
        /// Acts only for tools that need project context, and not at all if any explicit host path
        /// argument is present. The host type picks which key receives HostFile, and an existing
        /// value under that key is kept. Example: host type "powerpoint" with file deck.pptm sets
        /// presentationPath=deck.pptm, and for run_macro also host=powerpoint. A null or unknown
        /// host type adds no path.
        /// </summary>
        private static void AttachExplicitHostArguments(string toolName, JObject arguments, string hostFile, string hostType)
        {
            if (!NeedsVbaProjectContext(toolName) || string.IsNullOrWhiteSpace(hostFile)) return;
            if (!string.IsNullOrWhiteSpace(ExplicitHostArgument(arguments))) return;

            if (string.Equals(hostType, "word", StringComparison.OrdinalIgnoreCase)) { if (arguments["documentPath"] == null) arguments["documentPath"] = hostFile; }
            else if (string.Equals(hostType, "powerpoint", StringComparison.OrdinalIgnoreCase) || string.Equals(hostType, "ppt", StringComparison.OrdinalIgnoreCase)) { if (arguments["presentationPath"] == null) arguments["presentationPath"] = hostFile; }
            else if (string.Equals(hostType, "access", StringComparison.OrdinalIgnoreCase)) { if (arguments["databasePath"] == null) arguments["databasePath"] = hostFile; }
            else if (string.Equals(hostType, "excel", StringComparison.OrdinalIgnoreCase) && arguments["workbookPath"] == null) arguments["workbookPath"] = hostFile;
            if (EqualsArg(toolName, "run_macro") && arguments["host"] == null && !string.IsNullOrWhiteSpace(hostType)) arguments["host"] = hostType;
        }

        /// <summary>
        /// Returns the first non-blank value among the five host path keys, in the order listed, or
        /// null if all are blank.
        /// </summary>
        private static string ExplicitHostArgument(JObject arguments)
        {
            return new[] { "hostFilePath", "workbookPath", "documentPath", "presentationPath", "databasePath" }
                .Select(key => (string)arguments[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Tool names are compared without regard to case, so "Run_Macro" counts.
        /// </summary>
        private static bool NeedsVbaProjectContext(string toolName)
        {
            return EqualsArg(toolName, "list_vba_modules") || EqualsArg(toolName, "sync_vba_code")
                || EqualsArg(toolName, "delete_module") || EqualsArg(toolName, "clean_empty_modules")
                || EqualsArg(toolName, "clean_form_debug")
                || EqualsArg(toolName, "run_macro") || EqualsArg(toolName, "list_userforms")
                || EqualsArg(toolName, "get_userform_xml") || EqualsArg(toolName, "get_userform_yaml") || EqualsArg(toolName, "preview_userform_xml") || EqualsArg(toolName, "preview_userform_yaml")
                || EqualsArg(toolName, "apply_userform_xml") || EqualsArg(toolName, "apply_userform_yaml");
        }

        /// <summary>
        /// A recognised explicit type wins after trimming and lowering, and "ppt" becomes
        /// "powerpoint". Otherwise the file extension decides, and an unknown extension gives null.
        /// Example: HostType "Excel " gives "excel"; an empty HostType with book.xlsm also gives
        /// "excel".
        /// </summary>
        private static string NormalizeHostType(string hostType, string hostFile)
        {
            string value = (hostType ?? "").Trim().ToLowerInvariant();
            if (value == "excel" || value == "word" || value == "powerpoint" || value == "ppt" || value == "access") return value == "ppt" ? "powerpoint" : value;
            string ext = Path.GetExtension(hostFile ?? "").TrimStart('.').ToLowerInvariant();
            switch (ext)
            {
                case "xls": case "xlsx": case "xlsm": case "xlsb": case "xlam": case "xla": case "xltx": case "xltm": case "et": case "ett": return "excel";
                case "doc": case "docx": case "docm": case "dot": case "dotx": case "dotm": case "wps": case "wpt": return "word";
                case "ppt": case "pptx": case "pptm": case "potm": case "pot": case "potx": case "ppam": return "powerpoint";
                case "mdb": case "accdb": case "accde": case "mde": return "access"; default: return null;
            }
        }

        /// <summary>
        /// Walks from the start directory up through its parents and returns the first one
        /// containing vba_project.json, so the nearest project wins. Example: starting in C:\a\b\c
        /// with the file only in C:\a returns C:\a. A blank start, no match, or any path or IO
        /// error returns null.
        /// </summary>
        internal static string FindWorkspaceRoot(string startDirectory)
        {
            if (string.IsNullOrWhiteSpace(startDirectory)) return null;
            try
            {
                DirectoryInfo current = new DirectoryInfo(Path.GetFullPath(startDirectory));
                while (current != null)
                {
                    string candidate = Path.Combine(current.FullName, "vba_project.json");
                    if (File.Exists(candidate)) return current.FullName;
                    current = current.Parent;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns null when the file is missing or unparsable, when it has a blank workspacePath,
        /// or when that directory or its vba_project.json does not exist. On success the object
        /// keeps its other fields (the caller reads preparedBy and updatedAtUtc), and workspacePath
        /// is replaced by its trimmed full path.
        /// </summary>
        internal static JObject ReadPreparedProjectContext()
        {
            try
            {
                string configured = Environment.GetEnvironmentVariable("TALRARIO_CONTEXT_PATH");
                string path = !string.IsNullOrWhiteSpace(configured)
                    ? Path.GetFullPath(configured.Trim())
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELRIZO", PreparedContextFileName);
                if (!File.Exists(path)) return null;

                var value = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                string workspacePath = value["workspacePath"]?.ToString();
                if (string.IsNullOrWhiteSpace(workspacePath)) return null;
                workspacePath = Path.GetFullPath(workspacePath.Trim());
                if (!Directory.Exists(workspacePath) || !File.Exists(Path.Combine(workspacePath, "vba_project.json"))) return null;
                value["workspacePath"] = workspacePath;
                return value;
            }
            catch { return null; }
        }

        /// <summary>
        /// Judges by extension only, without checking the file exists; existence is checked later
        /// in NormalizeToolArguments.
        /// </summary>
        private static bool IsLikelyYamlFile(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string ext = Path.GetExtension(value);
            return string.Equals(ext, ".yaml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".yml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads McpServerPort from config.json in the application-data folder. A missing file, bad
        /// JSON, or a non-positive port all give the default.
        /// </summary>
        internal static int ReadConfiguredMcpPort()
        {
            try
            {
                string configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SELRIZO",
                    "config.json");
                if (!File.Exists(configPath)) return DefaultMcpPort;
                var config = JsonConvert.DeserializeAnonymousType(File.ReadAllText(configPath, Encoding.UTF8), new { McpServerPort = 0 });
                return config != null && config.McpServerPort > 0 ? config.McpServerPort : DefaultMcpPort;
            }
            catch
            {
                return DefaultMcpPort;
            }
        }

        /// <summary>
        /// Matches the whole token, ignoring case, so the "--port=9000" form is not recognised
        /// here. On a match the index is advanced past the value, so the caller's loop skips it. A
        /// matching option as the last token throws.
        /// </summary>
        private static bool ReadOptionValue(string[] args, ref int index, string option, out string value)
        {
            value = null;
            if (index < 0 || index >= args.Length || !EqualsArg(args[index], option)) return false;
            if (index + 1 >= args.Length) throw new InvalidOperationException(option + " requires a value.");
            value = args[++index];
            return true;
        }

        /// <summary>
        /// Null text is treated as an empty object. Valid JSON that is not an object, such as an
        /// array or a number, is rejected. Syntax errors are rethrown with the source name in the
        /// message.
        /// </summary>
        private static JObject ParseObject(string text, string sourceName)
        {
            try
            {
                JToken token = JToken.Parse(text ?? "{}");
                var obj = token as JObject;
                if (obj == null) throw new InvalidOperationException(sourceName + " must be a JSON object.");
                return obj;
            }
            catch (JsonReaderException ex)
            {
                throw new InvalidOperationException("Invalid JSON in " + sourceName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Example conversions: "42" gives long 42, "1e3" gives double 1000, "TRUE" gives true,
        /// "[1,2]" gives an array, and "abc" stays a string. Text wrapped in braces or brackets
        /// must be valid JSON, or the parse throws and the whole command fails. Blank text becomes
        /// an empty string. Unconverted text is returned untrimmed.
        /// </summary>
        private static JToken ParseScalarOrJson(string text)
        {
            if (text == null) return JValue.CreateNull();
            string trimmed = text.Trim();
            if (trimmed.Length == 0) return "";
            if ((trimmed.StartsWith("{") && trimmed.EndsWith("}")) || (trimmed.StartsWith("[") && trimmed.EndsWith("]")))
            {
                return JToken.Parse(trimmed);
            }
            if (EqualsArg(trimmed, "true")) return true;
            if (EqualsArg(trimmed, "false")) return false;
            if (EqualsArg(trimmed, "null")) return JValue.CreateNull();

            long integer;
            if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer)) return integer;
            double floating;
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out floating)) return floating;
            return text;
        }

        /// <summary>
        /// A shallow merge: each top-level key from source replaces the same key in target, and
        /// nested objects are replaced, not combined.
        /// </summary>
        private static void MergeObject(JObject target, JObject source)
        {
            foreach (var prop in source.Properties())
            {
                target[prop.Name] = prop.Value;
            }
        }

        /// <summary>
        /// Rejects zero, negatives, non-numeric text, and values too large for int. The name only
        /// labels the error message.
        /// </summary>
        private static int ParsePositiveInt(string text, string name)
        {
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value <= 0)
            {
                throw new InvalidOperationException(name + " must be a positive integer.");
            }
            return value;
        }

        /// <summary>
        /// With a path, writes compact BOM-less UTF-8 JSON and creates the parent directory. The
        /// file gets the payload as is, while stdout only shows "[OK] &lt;full path&gt;". Without a
        /// path, the payload is printed after passing through DebugOutput.Present. A null payload
        /// is emitted as {}. It returns 0 on every path that completes, and IO errors propagate to
        /// the caller.
        /// </summary>
        private static int EmitJson(JToken payload, string outPath)
        {
            if (!string.IsNullOrWhiteSpace(outPath))
            {
                string json = (payload ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None);
                string fullPath = Path.GetFullPath(outPath);
                string parent = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                File.WriteAllText(fullPath, json, new UTF8Encoding(false));
                Console.WriteLine("[OK] " + fullPath);
            }
            else
            {
                Console.WriteLine(DebugOutput.Present(payload ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None));
            }
            return 0;
        }

        /// <summary>
        /// Options are parsed before the command is checked, so a bad option fails first. validate
        /// and selftest run locally without the service. An unknown command prints the yaml help
        /// and then throws, which Main reports as exit 1.
        /// </summary>
        private static int RunYaml(string[] args)
        {
            if (args.Length < 2 || IsHelp(args[1]))
            {
                WriteYamlHelp();
                return args.Length < 2 ? 1 : 0;
            }

            string command = args[1];
            var parsed = ParseYamlArguments(args, 2);
            if (EqualsArg(command, "validate")) return YamlValidate(parsed);
            if (EqualsArg(command, "selftest")) return YamlSelfTest(parsed);

            var startup = ServiceCommand.EnsureRunning(parsed.McpPort, Math.Min(parsed.TimeoutMs, 15000));
            // A startup failure uses the same JSON shape and exit code as in CallTool.
            if (!startup.Success) { EmitJson(new JObject { ["success"]=false, ["message"]=startup.Message, ["errorCode"]="SERVICE_UNAVAILABLE", ["requestSubmitted"]=false }, parsed.OutputPath); return startup.FailureExitCode; }
            using (var client = new McpClient(parsed.McpPort))
            {
                if (EqualsArg(command, "status"))
                {
                    if (parsed.Positional.Count < 1) throw new InvalidOperationException("yaml status requires <operationId>.");
                    return EmitYamlResult(client.CallTool("get_userform_preview_status", new JObject { ["operationId"] = parsed.Positional[0] }, parsed.TimeoutMs), parsed);
                }
                if (EqualsArg(command, "protocol"))
                {
                    return EmitYamlResult(client.CallTool("get_userform_protocol_yaml", new JObject(), parsed.TimeoutMs), parsed);
                }
                // Context is attached so the service receives the workspace's host file even
                // though no user arguments are sent.
                if (EqualsArg(command, "list"))
                {
                    var listArgs = new JObject();
                    AttachWorkspaceContext("list_userforms", listArgs);
                    return EmitYamlResult(client.CallTool("list_userforms", listArgs, parsed.TimeoutMs), parsed);
                }
                // refresh sends fresh=true and returns the service response as it is, never
                // writing the workspace. dump writes the returned YAML to --out, or else under the
                // workspace the service reports. Example: workspace C:\w and form frmLogin give
                // C:\w\窗体\frmLogin\frmLogin.yaml.
                if (EqualsArg(command, "dump") || EqualsArg(command, "refresh"))
                {
                    if (parsed.Positional.Count < 1) throw new InvalidOperationException("yaml " + command + " requires <formName>.");
                    string formName = parsed.Positional[0];
                    var dumpArgs = new JObject { ["formName"] = formName };
                    bool fresh = EqualsArg(command, "refresh");
                    if (fresh) dumpArgs["fresh"] = true;
                    AttachWorkspaceContext("get_userform_yaml", dumpArgs);
                    var dump = client.CallTool("get_userform_yaml", dumpArgs, parsed.TimeoutMs);
                    if (fresh) return EmitYamlResult(dump, parsed);
                    string yaml = dump["yaml"]?.ToString();
                    if (string.IsNullOrWhiteSpace(yaml)) throw new InvalidOperationException("Tool response does not contain yaml.");

                    string outPath = parsed.OutputPath;
                    if (string.IsNullOrWhiteSpace(outPath))
                    {
                        string workspace = dump["workspacePath"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(workspace))
                        {
                            outPath = Path.Combine(workspace, "窗体", formName, formName + ".yaml");
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(outPath))
                    {
                        WriteTextFile(outPath, yaml);
                        // The output path is cleared after the YAML is written, so the short
                        // summary goes to stdout instead of overwriting the YAML file with JSON.
                        parsed.OutputPath = null;
                        return EmitYamlResult(new JObject { ["written"] = Path.GetFullPath(outPath), ["formName"] = formName }, parsed);
                    }

                    // Reached only when neither --out nor a workspace path is available; the whole
                    // response, including the YAML text, is printed.
                    return EmitYamlResult(dump, parsed);
                }
                // Both commands call preview_userform_yaml; apply differs only in sending
                // skip_preview true and in not waiting. force_preview is always sent, and the
                // theme keys only when given. A missing YAML file throws from ReadAllText and ends
                // as exit 1.
                if (EqualsArg(command, "preview") || EqualsArg(command, "apply"))
                {
                    if (parsed.Positional.Count < 1) throw new InvalidOperationException("yaml " + command + " requires <file>.");
                    string yamlPath = parsed.Positional[0];
                    string yaml = File.ReadAllText(yamlPath, Encoding.UTF8);
                    bool apply = EqualsArg(command, "apply");
                    var call = new JObject
                    {
                        ["yaml"] = yaml,
                        ["yamlPath"] = Path.GetFullPath(yamlPath),
                        ["skip_preview"] = apply,
                        ["show_after_generate"] = !parsed.NoShow
                    };
                    call["force_preview"] = parsed.ForcePreview;
                    if (parsed.Theme != null) call["theme"] = parsed.Theme;
                    if (parsed.ThemeColors != null) call["theme_colors"] = parsed.ThemeColors;
                    if (parsed.ThemeBase != null) call["theme_base"] = parsed.ThemeBase;
                    AttachWorkspaceContext("preview_userform_yaml", call);
                    var result = client.CallTool("preview_userform_yaml", call, parsed.TimeoutMs);
                    if (!apply) result = WaitForPreviewResult(client, result, parsed);
                    return EmitYamlResult(result, parsed);
                }
            }

            WriteYamlHelp();
            throw new InvalidOperationException("Unknown yaml command: " + command);
        }

        /// <summary>
        /// Returns at once when the response has no operationId. With --out, the first response is
        /// written immediately so the operationId is on disk even if waiting fails. The later final
        /// emit overwrites it. The notice goes to stderr to keep stdout for JSON.
        /// </summary>
        private static JObject WaitForPreviewResult(McpClient client, JObject result, ParsedYamlArgs parsed)
        {
            string operationId = result["operationId"]?.ToString();
            if (string.IsNullOrEmpty(operationId)) return result;
            if (!string.IsNullOrWhiteSpace(parsed.OutputPath)) WriteTextFile(parsed.OutputPath, result.ToString(Newtonsoft.Json.Formatting.None));
            Console.Error.WriteLine("预览任务 " + operationId + "；等待生成结果。仅查询状态：selrizo-cli yaml status " + operationId);
            var sw = Stopwatch.StartNew();
            // Polls while the status is previewing or generating. The budget is TimeoutMs measured
            // from the start of this wait. Each round sleeps at most 500 ms, then queries with a
            // timeout of the remaining time clamped to 1–10000 ms. Example: with 700 ms left, it
            // sleeps 500 ms and queries with about 200 ms.
            while (result["status"]?.ToString() == "previewing" || result["status"]?.ToString() == "generating")
            {
                int remaining = parsed.TimeoutMs - (int)sw.ElapsedMilliseconds;
                if (remaining <= 0)
                {
                    // On timeout or a failed query, the last known result is returned with a
                    // message pointing to yaml status. The operation may still be running, so
                    // starting another preview could duplicate it.
                    result["message"] = "等待超时，任务可能仍在进行；请使用 yaml status " + operationId + " 查询结果，不要重新预览或 apply。";
                    return result;
                }
                Thread.Sleep(Math.Min(500, remaining));
                try
                {
                    result = client.CallTool("get_userform_preview_status", new JObject { ["operationId"] = operationId }, Math.Max(1, Math.Min(10000, remaining)));
                }
                catch (Exception ex)
                {
                    result["message"] = "状态查询暂时失败：" + ex.Message + "。请使用 yaml status " + operationId + " 查询，不要重新预览。";
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike tool parsing, --json here is a flag without a value, and any unrecognised token
        /// becomes a positional instead of an error. Commands use only the first positional. A
        /// blank theme value is rejected, and --theme and --theme-base are trimmed while
        /// --theme-colors is kept as given.
        /// </summary>
        private static ParsedYamlArgs ParseYamlArguments(string[] args, int start)
        {
            var parsed = new ParsedYamlArgs
            {
                McpPort = ReadConfiguredMcpPort(),
                TimeoutMs = DefaultTimeoutMs
            };
            for (int i = start; i < args.Length; i++)
            {
                string raw = args[i] ?? string.Empty;
                string value;
                if (ReadOptionValue(args, ref i, "--port", out value) || ReadOptionValue(args, ref i, "--mcp-port", out value))
                {
                    parsed.McpPort = ParsePositiveInt(value, "--port");
                    continue;
                }
                if (ReadOptionValue(args, ref i, "--timeout", out value))
                {
                    parsed.TimeoutMs = ParsePositiveInt(value, "--timeout");
                    continue;
                }
                if (ReadOptionValue(args, ref i, "--out", out value))
                {
                    parsed.OutputPath = value;
                    continue;
                }
                if (EqualsArg(raw, "--json"))
                {
                    parsed.Json = true;
                    continue;
                }
                if (EqualsArg(raw, "--no-show"))
                {
                    parsed.NoShow = true;
                    continue;
                }
                if (EqualsArg(raw, "--force"))
                {
                    parsed.ForcePreview = true;
                    continue;
                }
                if (ReadOptionValue(args, ref i, "--theme", out value))
                {
                    if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("--theme requires a theme id or native.");
                    parsed.Theme = value.Trim();
                    continue;
                }
                if (ReadOptionValue(args, ref i, "--theme-colors", out value))
                {
                    if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("--theme-colors requires color=#RRGGBB parameters.");
                    parsed.ThemeColors = value;
                    continue;
                }
                if (ReadOptionValue(args, ref i, "--theme-base", out value))
                {
                    if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("--theme-base requires a base theme id.");
                    parsed.ThemeBase = value.Trim();
                    continue;
                }
                parsed.Positional.Add(raw);
            }
            return parsed;
        }

        /// <summary>
        /// Checks only that the file exists and parses as YAML; a syntax error throws from Load and
        /// ends as exit 1. It checks no form schema. The count is the number of YAML documents in
        /// the file.
        /// </summary>
        private static int YamlValidate(ParsedYamlArgs parsed)
        {
            if (parsed.Positional.Count < 1) throw new InvalidOperationException("yaml validate requires <file>.");
            string path = parsed.Positional[0];
            if (!File.Exists(path)) throw new FileNotFoundException("YAML file not found.", path);
            var stream = new YamlStream();
            using (var reader = new StringReader(File.ReadAllText(path, Encoding.UTF8)))
            {
                stream.Load(reader);
            }
            return EmitYamlResult(new JObject
            {
                ["valid"] = true,
                ["path"] = Path.GetFullPath(path),
                ["documents"] = stream.Documents.Count
            }, parsed);
        }

        /// <summary>
        /// Parses a fixed inline form description to show that the YAML library loads and works. It
        /// needs no file and no service, and this text holds one document.
        /// </summary>
        private static int YamlSelfTest(ParsedYamlArgs parsed)
        {
            string yaml = "form:\n  name: frmSelfTest\n  rect: [0, 0, 200, 100]\ncontrols:\n  - {type: Label, name: Lbl1, rect: [12, 12, 80, 18], Caption: OK}\n";
            var stream = new YamlStream();
            using (var reader = new StringReader(yaml))
            {
                stream.Load(reader);
            }
            return EmitYamlResult(new JObject
            {
                ["ok"] = true,
                ["test"] = "yaml parse selftest",
                ["documents"] = stream.Documents.Count
            }, parsed);
        }

        /// <summary>
        /// The exit code comes from IsToolFailure, and a payload that is not a JObject counts as
        /// failure. With --json or --out, output goes through EmitJson. Otherwise the compact JSON
        /// is printed directly and does not pass through DebugOutput.Present.
        /// </summary>
        private static int EmitYamlResult(JToken payload, ParsedYamlArgs parsed)
        {
            int exitCode = IsToolFailure(payload as JObject) ? 1 : 0;
            if (parsed.Json || !string.IsNullOrWhiteSpace(parsed.OutputPath))
            {
                EmitJson(payload, parsed.OutputPath);
                return exitCode;
            }

            Console.WriteLine((payload ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None));
            return exitCode;
        }

        /// <summary>
        /// Resolves the full path, creates the parent directory, and writes BOM-less UTF-8 like
        /// EmitJson, but prints nothing. Null content gives an empty file.
        /// </summary>
        private static void WriteTextFile(string path, string content)
        {
            string fullPath = Path.GetFullPath(path);
            string parent = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
            File.WriteAllText(fullPath, content ?? "", new UTF8Encoding(false));
        }

        /// <summary>
        /// Prints usage text only and changes no state. The option names shown match those read by
        /// the parsers in this class.
        /// </summary>
        private static void WriteHelp()
        {
            Console.WriteLine("selrizo-cli usage:");
            Console.WriteLine("  调试命令默认精简输出。命令前加 --detailed-output 查看完整 JSON，--result-file <file> 保存完整结果。");
            Console.WriteLine("  selrizo-cli.exe evidence cleanup [--workspace <VBA项目目录>] [--retain-days 7] [--dry-run]");
            Console.WriteLine("    项目 Debug/error-evidence 的工具生成截图默认保留7天；业务命令和取证时自动检查，不清理其他文件。");
            Console.WriteLine("  selrizo-cli.exe restart-file [--workspace <dir>] [--force | --silent | --resume | --reopen] [--save-timeout-ms 8000] [--connect-timeout-ms 60000] [--out Debug/restart.json]");
            Console.WriteLine("    用户说重启文件即指当前工作区 HostFile：直接执行 --silent，无需再次询问同意。");
            Console.WriteLine("    调试中确认项目文件已关闭/宿主已退出且磁盘文件存在时，自动执行一次 --reopen；连接超时或 COM 报错本身不是关闭证据。");
            Console.WriteLine("    --silent 限时尝试保存，失败/超时也强制重启，不询问；可能丢失未保存修改。--force 直接跳过保存。");
            Console.WriteLine("    不带模式默认仅检查，不算执行重启。实际由 selrizo-server 启动原 EXE 和文件；--force 跳过保存，仅明确要求不保存时使用。");
            Console.WriteLine("    --reopen 重新打开当前项目文件，可使用已消费记录；由服务启动，不强杀任何宿主。文件已关闭时使用，不要以 --resume 代替打开，不自动循环重放。");
            Console.WriteLine("    --resume 仅继续已授权恢复的连接等待，不再次终止或打开宿主；失败不得循环强杀，也不得自动重放写入或宏。");
            Console.WriteLine("    重启完成须 success=true、projectConnected=true、documentReadyConfirmed=true；launchSubmitted=true 仅表示已提交打开。");
            Console.WriteLine("    service restart 仅重启服务；recover_host_connection/--resume 只重连，不会打开已关闭文件。磁盘文件缺失或身份记录不可靠时停止并报告。");
            Console.WriteLine("  selrizo-cli.exe --list-tools [--out tools.json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe --cli <toolName> [key=value ...] [--out result.json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe <toolName> [key=value ...] [--out result.json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe yaml <command> [options]");
            Console.WriteLine("  selrizo-cli.exe vba-uitest <command|request option>");
            Console.WriteLine("  selrizo-cli.exe form-test inspect|prepare|remove --form <code-only.frm> [--events names] [--state names] [--framework]");
            Console.WriteLine("  selrizo-cli.exe form-test run <Module.TestFunction> [--out result.json]");
            Console.WriteLine("  selrizo-cli.exe service <status|start|restart> [--timeout 15000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe operation status <operationId> [--out result.json]");
            Console.WriteLine("  selrizo-cli.exe workspace status [--out result.json]");
            Console.WriteLine("  selrizo-cli.exe --cli <toolName> --json \"{...}\"");
            Console.WriteLine("  selrizo-cli.exe --cli <toolName> --json-file args.json");
            Console.WriteLine();
            Console.WriteLine("Examples:");
            Console.WriteLine("  selrizo-cli.exe --cli get_vbe_status");
            Console.WriteLine("  selrizo-cli.exe --cli get_range_data range=Sheet1!A1:D10 includeFormatting=true");
            Console.WriteLine("  selrizo-cli.exe --cli operate_document operation=read_all maxLength=8000");
            Console.WriteLine("  selrizo-cli.exe --cli operate_ppt --json \"{\\\"operation\\\":\\\"get_info\\\"}\"");
            Console.WriteLine("  selrizo-cli.exe --cli list_vba_modules");
            Console.WriteLine("  selrizo-cli.exe --cli save_close_host_file hostFilePath=C:\\path\\book.xlsm");
            Console.WriteLine("    保存并关闭精确路径匹配的 Excel/WPS 工作簿；超时只用 operation status <operationId> 查询，禁止重放。");
            Console.WriteLine("  selrizo-cli.exe --cli sync_vba_code");
            Console.WriteLine("  selrizo-cli.exe --cli clean_form_debug confirmed=true [formName=frmOrder] [dryRun=true]");
            Console.WriteLine("  selrizo-cli.exe --cli clean_empty_modules [dryRun=true]  # 清理空白组件（按工作区 HostFile）");
            Console.WriteLine("  selrizo-cli.exe --cli sync_vba_code moduleName=<ModuleName>");
            Console.WriteLine("  selrizo-cli.exe --cli sync_vba_code force=true");
            Console.WriteLine("  selrizo-cli.exe --cli run_macro macroName=<ModuleName>.<ProcedureName> host=excel");
            Console.WriteLine("  selrizo-cli.exe --cli run_macro macroName=selrizo.ShowForm args='[\"frmLogin\"]'");
            Console.WriteLine("  selrizo-cli.exe yaml preview C:\\path\\frmLogin.yaml");
            Console.WriteLine("  selrizo-cli.exe vba-uitest click BtnOK");
            Console.WriteLine("  selrizo-cli.exe vba-uitest --request-file C:\\path\\request.json");
            Console.WriteLine("  selrizo-cli.exe vba-uitest self-test");
            Console.WriteLine("  selrizo-cli.exe service status");
            Console.WriteLine("  selrizo-cli.exe service start");
            Console.WriteLine("  selrizo-cli.exe service restart");
            Console.WriteLine("  selrizo-cli.exe service restart --force [--server-exe <完整路径>] [--timeout 15000] [--port 8766] [--out <新结果文件.json>]");
            Console.WriteLine("    CLI 独立强制重启服务，无需 Office/VBA 插件；中断服务任务但不关闭 Excel/WPS，不自动重放业务请求。");
            Console.WriteLine("    仅处理当前账户/会话且安装路径匹配的服务；失败 JSON 包含 errorCode、stage、原始错误及进程身份。");
            Console.WriteLine("  selrizo-cli.exe service restart --force --cleanup-hidden-hosts [--out <新结果文件.json>]");
            Console.WriteLine("    额外强制结束当前账户/会话中不可见的 ET/Excel；不保存文档，后台任务中断、未保存内容可能丢失。");
            Console.WriteLine("    有可见窗口（包括最小化窗口和 WPS 承载子窗口）的进程保留；不会启动/重新打开 Office。");
            Console.WriteLine();
            Console.WriteLine("Exit codes: 0=success, 1=tool/argument error, 2=server offline or VBA UI tool error, 3=VBA error, 64=VBA UI CLI usage error.");
        }

        private static void WriteYamlHelp()
        {
            Console.WriteLine("selrizo-cli yaml usage:");
            Console.WriteLine("  selrizo-cli.exe yaml protocol [--out file] [--json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe yaml list [--json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe yaml dump <formName> [--out file] [--json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe yaml refresh <formName> [--json] (fresh VBE layout + code snapshot; no workspace overwrite)");
            Console.WriteLine("  selrizo-cli.exe yaml preview <file> [--theme cosmo|native|<id>] [--json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe yaml status <operationId> [--json] [--port 8766]");
            Console.WriteLine("  selrizo-cli.exe --cli userform_preview_action action=select_theme operationId=<id> theme=darkly");
            Console.WriteLine("  selrizo-cli.exe --cli userform_preview_action action=status");
            Console.WriteLine("  selrizo-cli.exe --cli userform_preview_action action=generate operationId=<id>");
            Console.WriteLine("  preview waits for generation; use --force only to explicitly regenerate an unchanged layout.");
            Console.WriteLine("  selrizo-cli.exe yaml apply <file> [--theme cosmo|native|<id>] [--no-show] [--json] [--timeout 300000] [--port 8766]");
            Console.WriteLine("  No theme: native for new layouts; preserve a themed input. Theme conversion includes runtime code on both paths.");
            Console.WriteLine("  VBA-only custom palette: --theme-colors \"primary=#1458B8;bg=#F5F7FA;fg=#243247\" [--theme-base cosmo]. No JSON file; preview selection wins.");
            Console.WriteLine("  selrizo-cli.exe yaml selftest [--json]");
        }

        /// <summary>
        /// Any of the four spellings counts, ignoring case, so "HELP" and "-H" also print help.
        /// </summary>
        private static bool IsHelp(string value)
        {
            return EqualsArg(value, "help") || EqualsArg(value, "--help") || EqualsArg(value, "-h") || EqualsArg(value, "/?");
        }

        /// <summary>
        /// string.Equals accepts nulls, so a null token compares unequal to any option without
        /// throwing.
        /// </summary>
        private static bool EqualsArg(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Holds the result of ParseCommonOptions or ParseToolArguments. Arguments is the object
        /// sent to the service as the tool's arguments.
        /// </summary>
        private sealed class ParsedArgs
        {
            public int McpPort { get; set; }
            public int TimeoutMs { get; set; }
            public string OutputPath { get; set; }
            public JObject Arguments { get; set; }
        }

        /// <summary>
        /// Positional collects, in order, every token the yaml parser did not recognise as an
        /// option.
        /// </summary>
        private sealed class ParsedYamlArgs
        {
            public int McpPort { get; set; }
            public int TimeoutMs { get; set; }
            public string OutputPath { get; set; }
            public bool Json { get; set; }
            public bool NoShow { get; set; }
            public bool ForcePreview { get; set; }
            public string Theme { get; set; }
            public string ThemeColors { get; set; }
            public string ThemeBase { get; set; }
            public List<string> Positional { get; } = new List<string>();
        }
    }
}
