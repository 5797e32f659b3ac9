/*
 * Implements the form-test command line. 'run' hands a test function to Program.RunFormTest, while
 * inspect, prepare and remove read a code-only .frm and work through FormTestBridge. inspect
 * reports events and state as JSON, remove strips the bridge block and rewrites the form, and
 * prepare merges a new bridge. With --framework, prepare installs a shared runtime module; without
 * it, prepare embeds the runtime in the form and creates or updates a per-form test module.
 * Results are printed as one JSON line, and any exception becomes a failure object with exit code
 * 1.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace talrario {
    static class FormTestCommand {
        /// <summary>
        /// Returns 0 on success or help and 1 after printing the failure object; the result of run
        /// comes straight from Program.RunFormTest.
        /// </summary>
        internal static int Run(string[] args) {
            string form = null, output = null, events = "", state = "";
            try {
                if (args.Length > 0 && args[0].Equals("run", StringComparison.OrdinalIgnoreCase)) {
                    // The test name must come right after run and must not look like an option.
                    if (args.Length < 2 || args[1].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("form-test run <标准模块.测试Function> [run_macro options]");
                    return Program.RunFormTest(args[1], args.Skip(2).ToArray());
                }
                if (args.Length == 0 || args[0] == "--help" || args[0] == "help") { Console.WriteLine("form-test inspect|prepare|remove --form <code-only.frm> [--events btnSave_Click,txtName_Change] [--state mCount,mResult] [--out result.json] [--framework]"); Console.WriteLine("prepare creates a standalone bridge and preserves/creates 模块/mVBTest_<form>.bas. Edit business checks, sync scoped modules, then --cli run_macro macroName=<module>.SELRIZO_TestRun. --framework opts into the legacy shared runtime. No Office operation is performed by prepare."); Console.WriteLine("form-test run <Module.TestFunction> [--out result.json] [--timeout 300000]: invokes run_macro once and verifies the returned FTReport; failed/empty/invalid reports exit nonzero."); return 0; }
                string command = args[0].ToLowerInvariant();
                if (command != "inspect" && command != "prepare" && command != "remove") throw new ArgumentException("Unknown form-test command: " + command);
                bool framework = false;
                for (int i = 1; i < args.Length; i++) {
                    // --framework is the only flag without a value; every other option consumes
                    // the next argument, so an option at the end throws.
                    if (args[i] == "--framework") { framework = true; continue; }
                    if (i + 1 >= args.Length) throw new ArgumentException("Missing option value: " + args[i]);
                    switch (args[i]) { case "--form": form = Path.GetFullPath(args[++i]); break; case "--events": events = args[++i]; break; case "--state": state = args[++i]; break; case "--out": output = Path.GetFullPath(args[++i]); break; default: throw new ArgumentException("Unknown option: " + args[i]); }
                }
                if (form == null || !File.Exists(form) || !Path.GetExtension(form).Equals(".frm", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("--form must be an existing code-only .frm file.");
                // --out must be a .json file and may not be named vba_project.json, so it cannot
                // overwrite the workspace manifest or source.
                if (output != null && (!Path.GetExtension(output).Equals(".json", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(output).Equals("vba_project.json", StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("--out 必须是测试结果 .json 文件，不能覆盖工作区清单或源码。");
                string source = File.ReadAllText(form, Encoding.UTF8);
                if (command == "inspect") {
                    // inspect never writes the form; its JSON gives byRef as the inverse of
                    // ByValue.
                    var inspection = FormTestBridge.Inspect(source);
                    return Emit(new JObject { ["success"] = true, ["formPath"] = form, ["events"] = new JArray(inspection.Events.Select(p => new JObject { ["name"] = p.Name, ["supported"] = p.Error == null, ["error"] = p.Error, ["args"] = new JArray(p.Arguments.Select(a => new JObject { ["name"] = a.Name, ["type"] = a.Type, ["byRef"] = !a.ByValue })) })), ["state"] = new JArray(inspection.States.Select(s => new JObject { ["name"] = s.Name, ["type"] = s.Type, ["supported"] = s.Error == null, ["error"] = s.Error })) }, output);
                }
                // Merge validates names and throws before any file is touched; remove needs no
                // workspace.
                string updated = command == "remove" ? FormTestBridge.Remove(source) : FormTestBridge.Merge(source, Names(events), Names(state));
                string runtime = null, moduleFile = null; bool createdModule = false;
                if (command == "prepare") {
                    // Program.FindWorkspaceRoot searches from the form's folder; null means the
                    // form is outside a workspace and prepare stops.
                    string root = Program.FindWorkspaceRoot(Path.GetDirectoryName(form)); if (root == null) throw new ArgumentException("窗体文件必须位于包含 vba_project.json 的导出工作区内。");
                    runtime = framework ? Path.Combine(root, "模块", "mSELRIZOFormTest.bas") : null;
                    // The runtime text comes from an embedded resource in both modes: it is
                    // written as its own module with --framework and inlined into the form
                    // otherwise.
                    string runtimeSource; using (var resource = typeof(FormTestCommand).Assembly.GetManifestResourceStream("talrario.FormTest.Runtime.bas")) using (var reader = new StreamReader(resource, Encoding.UTF8)) runtimeSource = reader.ReadToEnd();
                    if (framework) {
                        // An existing runtime module is accepted only if it matches the embedded
                        // text, ignoring CRLF/LF differences; an edited copy stops prepare instead
                        // of being overwritten.
                        if (File.Exists(runtime) && File.ReadAllText(runtime, Encoding.UTF8).Replace("\r\n", "\n") != runtimeSource.Replace("\r\n", "\n")) throw new ArgumentException("测试公共模块已被修改，未覆盖。请保留自定义内容并明确迁移后再 prepare。");
                        Directory.CreateDirectory(Path.GetDirectoryName(runtime)); if (!File.Exists(runtime)) File.WriteAllText(runtime, runtimeSource, new UTF8Encoding(false));
                    } else {
                        string stem = Path.GetFileNameWithoutExtension(form);
                        // Inspect runs on the original source, since it strips any old bridge
                        // itself.
                        string module = FormTestScaffold.Generate(stem, Names(events), Names(state), FormTestBridge.Inspect(source));
                        updated = FormTestScaffold.Standalone(updated, runtimeSource);
                        moduleFile = Path.Combine(root, "模块", FormTestScaffold.ModuleName(stem) + ".bas");
                        // An existing module is reused only if it contains this form's marker
                        // comment line, with either line ending; otherwise the name belongs to a
                        // user module and prepare stops.
                        if (File.Exists(moduleFile) && !File.ReadAllText(moduleFile, Encoding.UTF8).Contains("' @SELRIZO temporary business test: " + stem + "\n") && !File.ReadAllText(moduleFile, Encoding.UTF8).Contains("' @SELRIZO temporary business test: " + stem + "\r\n")) throw new ArgumentException("测试模块名称已被用户模块占用，未覆盖；请保留原模块并解决名称冲突。");
                        Directory.CreateDirectory(Path.GetDirectoryName(moduleFile));
                        // A new module is written from the scaffold; either way the module is then
                        // read back and passed through FormUiAdapter.Merge, so an existing module
                        // is updated in place rather than replaced by the scaffold.
                        if (!File.Exists(moduleFile)) { File.WriteAllText(moduleFile, module, new UTF8Encoding(false)); createdModule = true; }
                        var existingModule = File.ReadAllText(moduleFile, Encoding.UTF8);
                        File.WriteAllText(moduleFile, FormUiAdapter.Merge(existingModule, stem), new UTF8Encoding(false));
                    }
                }
                if (output != null && output.Equals(form, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("结果文件不能覆盖窗体源码。");
                // The form is written without a BOM; by this point prepare has already written any
                // runtime or test module.
                File.WriteAllText(form, updated, new UTF8Encoding(false));
                var result = new JObject { ["success"] = true, ["command"] = command, ["formPath"] = form, ["runtimePath"] = runtime, ["testModulePath"] = moduleFile, ["testModuleCreated"] = createdModule };
                result["mode"] = framework ? "framework" : "lightweight";
                result["events"] = new JArray(Names(events)); result["state"] = new JArray(Names(state)); result["hostModified"] = false; result["message"] = "工程文件已更新；在关闭测试窗体后 sync_vba_code，补充业务断言后用 --cli run_macro 执行新模块的 SELRIZO_TestRun（已有模块按其实际入口执行，不自动改名）；旧框架模式使用 form-test run。";
                return Emit(result, output);
            } catch (Exception e) { Console.WriteLine(new JObject { ["success"] = false, ["errorCode"] = "FORM_TEST_PREPARE_FAILED", ["message"] = e.Message }.ToString(Formatting.None)); return 1; }
        }
        /// <summary>
        /// Comma-separated list with each item trimmed; blank input gives an empty array, while
        /// 'a,,b' keeps an empty entry that Merge later rejects.
        /// </summary>
        static string[] Names(string value) { return string.IsNullOrWhiteSpace(value) ? new string[0] : value.Split(',').Select(s => s.Trim()).ToArray(); }
        /// <summary>
        /// Writes the indented result to the --out file when given, creating its folder, and prints
        /// the DebugOutput.Present form of it as one compact line; always returns 0.
        /// </summary>
        static int Emit(JObject result, string path) { string text = result.ToString(Formatting.Indented); if (path != null) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text, new UTF8Encoding(false)); } Console.WriteLine(DebugOutput.Present(result).ToString(Formatting.None)); return 0; }
    }
}
