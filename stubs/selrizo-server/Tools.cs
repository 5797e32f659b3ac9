// Part of the selrizo-server stand-in (see Program.cs): the MCP tools selrizo-cli calls by name
// and those its help shows. Each answer is computed from the call's arguments and the workspace
// files they point to; a tool that needs a live Office application answers success:false with
// errorCode HOST_UNAVAILABLE.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace selrizo_server
{
    internal sealed class Tool
    {
        /// <summary>Parameters as "name:type", with a trailing "!" for a required one.</summary>
        internal Tool(string name, string description, string parameters, Func<JObject, JObject> run)
        {
            Name = name;
            Description = description;
            Run = run;
            foreach (string spec in parameters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = spec.TrimEnd('!').Split(':');
                Parameters.Add(Tuple.Create(parts[0], parts[1], spec.EndsWith("!")));
            }
        }

        internal string Name { get; }
        internal string Description { get; }
        internal Func<JObject, JObject> Run { get; }
        internal List<Tuple<string, string, bool>> Parameters { get; } = new List<Tuple<string, string, bool>>();

        internal JObject Describe()
        {
            var properties = new JObject();
            foreach (var parameter in Parameters)
                properties[parameter.Item1] = parameter.Item2.Contains("|") ? new JObject { ["type"] = new JArray(parameter.Item2.Split('|')) } : new JObject { ["type"] = parameter.Item2 };
            return new JObject
            {
                ["name"] = Name,
                ["description"] = Description,
                ["inputSchema"] = new JObject { ["type"] = "object", ["properties"] = properties, ["required"] = new JArray(Parameters.Where(p => p.Item3).Select(p => p.Item1)) }
            };
        }

        /// <summary>Null when the arguments fit the schema; other keys (context, host paths) pass.</summary>
        internal string CheckArguments(JObject arguments)
        {
            foreach (var parameter in Parameters)
            {
                var value = arguments[parameter.Item1];
                if (value == null || value.Type == JTokenType.Null)
                {
                    if (parameter.Item3) return parameter.Item1 + " is required";
                    continue;
                }
                if (!parameter.Item2.Split('|').Any(type => Fits(value, type))) return parameter.Item1 + " must be " + parameter.Item2;
            }
            return null;
        }

        private static bool Fits(JToken value, string type)
        {
            switch (type)
            {
                case "string": return value.Type == JTokenType.String;
                case "boolean": return value.Type == JTokenType.Boolean;
                case "integer": return value.Type == JTokenType.Integer;
                case "number": return value.Type == JTokenType.Integer || value.Type == JTokenType.Float;
                case "array": return value.Type == JTokenType.Array;
                default: return value.Type == JTokenType.Object;
            }
        }
    }

    internal sealed class Tools
    {
        private const string Yaml = "yaml:string! yamlPath:string skip_preview:boolean show_after_generate:boolean force_preview:boolean theme:string theme_colors:string theme_base:string";
        private readonly ServerState state;
        private readonly List<Tool> tools;

        internal Tools(ServerState state)
        {
            this.state = state;
            tools = new List<Tool>
            {
                new Tool("operation_status", "Status of an operation started in this server instance.", "operationId:string|integer!", a => OperationStatus(a)),
                new Tool("workspace_status", "The workspace's vba_project.json, files and host record.", "", WorkspaceStatus),
                new Tool("run_macro", "Runs Module.Procedure in the workspace's Office host.", "macroName:string! args:array host:string", RunMacro),
                new Tool("list_userforms", "UserForms of the workspace (窗体/ and vba_project.json).", "", ListUserforms),
                new Tool("get_userform_yaml", "The YAML layout of a UserForm.", "formName:string! fresh:boolean", GetUserformYaml),
                new Tool("get_userform_protocol_yaml", "The UserForm YAML layout protocol.", "", a => new JObject { ["success"] = true, ["yaml"] = FormLayout.ProtocolYaml(), ["controlTypes"] = new JArray(FormLayout.ControlTypes) }),
                new Tool("preview_userform_yaml", "Checks a UserForm YAML layout and opens a preview (skip_preview applies it).", Yaml, a => PreviewYaml(a, false)),
                new Tool("apply_userform_yaml", "Checks a UserForm YAML layout and applies it to the VBE.", Yaml, a => PreviewYaml(a, true)),
                new Tool("get_userform_preview_status", "Status of a UserForm preview.", "operationId:string|integer!", a => OperationStatus(a)),
                new Tool("userform_preview_action", "status, select_theme or generate on an open preview.", "action:string! operationId:string|integer theme:string", PreviewAction),
                new Tool("launch_restart_host", "Checks or launches the workspace's recorded host with its HostFile.", "workspacePath:string! action:string! launchId:string", LaunchRestartHost),
                new Tool("recover_host_connection", "Waits for the host add-in of a file to connect.", "hostFilePath:string! hostExecutable:string! timeoutMs:integer", RecoverHostConnection),
                new Tool("list_vba_modules", "Modules listed in the workspace's vba_project.json.", "", ListVbaModules),
                Office("get_vbe_status", "State of the VBE of the workspace's host.", "", null),
                Office("get_range_data", "Reads a worksheet range.", "range:string includeFormatting:boolean", "excel"),
                Office("operate_document", "Operates on the Word document.", "operation:string! maxLength:integer", "word"),
                Office("operate_ppt", "Operates on the PowerPoint presentation.", "operation:string!", "powerpoint"),
                Office("save_close_host_file", "Saves and closes the workbook open at hostFilePath.", "hostFilePath:string!", null),
                Office("sync_vba_code", "Imports the workspace's code into the VBA project.", "moduleName:string force:boolean", null),
                Office("clean_form_debug", "Removes form debug code from the VBA project.", "confirmed:boolean formName:string dryRun:boolean", null),
                Office("clean_empty_modules", "Removes empty components from the VBA project.", "dryRun:boolean", null),
                Office("delete_module", "Deletes a component from the VBA project.", "moduleName:string!", null),
                Office("get_userform_xml", "The XML layout of a UserForm from the VBE designer.", "formName:string!", null),
                Office("preview_userform_xml", "Previews a UserForm XML layout.", "", null),
                Office("apply_userform_xml", "Applies a UserForm XML layout to the VBE.", "", null)
            };
        }

        internal JArray List() => new JArray(tools.Select(t => t.Describe()));

        internal Tool Find(string name) => tools.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        private static Tool Office(string name, string description, string parameters, string host)
        {
            return new Tool(name, description, parameters, a => HostUnavailable(name, a, host, null));
        }

        private static JObject HostUnavailable(string tool, JObject arguments, string host, string detail)
        {
            var workspace = Workspace.From(arguments);
            host = (string)arguments["host"] ?? host ?? (string)arguments["_selrizoContext"]?["hostType"] ?? workspace?.HostType;
            string file = workspace?.HostFilePath ?? (string)arguments["_selrizoContext"]?["hostFilePath"];
            return new JObject
            {
                ["success"] = false,
                ["errorCode"] = "HOST_UNAVAILABLE",
                ["tool"] = tool,
                ["hostType"] = host,
                ["hostFilePath"] = file,
                ["message"] = (detail == null ? "" : detail + " ") + tool + " needs a live " + (host ?? "Office") + " application" + (file == null ? "" : " with " + file + " open")
                    + "; this selrizo-server stand-in does not command Office applications."
            };
        }

        private static JObject Failure(string code, string message) => new JObject { ["success"] = false, ["errorCode"] = code, ["message"] = message };

        private static JObject NoWorkspace() => Failure("WORKSPACE_NOT_FOUND", "No vba_project.json found for this call (no _selrizoContext, workspacePath or host path leads to one).");

        private JObject OperationStatus(JObject arguments)
        {
            string id = arguments["operationId"].ToString();
            lock (state.Sync)
            {
                if (state.Operations.TryGetValue(id, out Operation operation)) return operation.Snapshot();
            }
            var missing = Failure("OPERATION_NOT_FOUND", "No operation " + id + " in this server instance (" + state.ServerInstanceId + ").");
            missing["operationId"] = id;
            return missing;
        }

        private static JObject WorkspaceStatus(JObject arguments)
        {
            var workspace = Workspace.From(arguments);
            if (workspace == null) return NoWorkspace();
            var modules = workspace.ManifestModules();
            var session = workspace.ReadSession();
            return new JObject
            {
                ["success"] = true,
                ["workspacePath"] = workspace.Root,
                ["contextSource"] = arguments["_selrizoContext"]?["source"],
                ["projectJsonPath"] = workspace.ProjectJsonPath,
                ["hostFilePath"] = workspace.HostFilePath,
                ["hostType"] = workspace.HostType,
                ["hostFileExists"] = workspace.HostFilePath != null && File.Exists(workspace.HostFilePath),
                ["moduleCount"] = modules.Count,
                ["missingModuleFiles"] = new JArray(modules.Where(m => !(bool)m["fileExists"]).Select(m => m["name"])),
                ["userForms"] = new JArray(workspace.FormNames()),
                ["hostSessionRecord"] = session == null ? null : new JObject { ["hostExecutable"] = session["hostExecutable"], ["hostProcessId"] = session["hostProcessId"], ["consumed"] = session["consumed"] ?? false },
                ["hostConnected"] = false,
                ["message"] = "Workspace files read; no Office host is connected to this selrizo-server stand-in."
            };
        }

        private JObject RunMacro(JObject arguments)
        {
            string macro = (string)arguments["macroName"];
            int dot = macro.LastIndexOf('.');
            string module = dot > 0 ? macro.Substring(0, dot) : null, procedure = macro.Substring(dot + 1);
            var workspace = Workspace.From(arguments);
            string found = null;
            if (workspace != null && module != null)
            {
                string file = workspace.ModuleFile(module);
                if (!File.Exists(file)) return Failure("MACRO_NOT_FOUND", "Module " + module + " has no file " + Path.Combine(Workspace.ModulesFolder, module + ".bas") + " in " + workspace.Root + ".");
                var header = Regex.Match(File.ReadAllText(file, Encoding.UTF8), @"^[ \t]*(?:Public[ \t]+)?(Function|Sub)[ \t]+" + Regex.Escape(procedure) + @"\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                if (!header.Success) return Failure("MACRO_NOT_FOUND", "No public Function or Sub " + procedure + " in " + file + ".");
                found = header.Groups[1].Value + " " + procedure + " found in " + file + ", not run.";
            }
            var result = HostUnavailable("run_macro", arguments, null, found);
            var operation = new Operation("run_macro", "not_started", new JObject { ["macroName"] = macro, ["args"] = arguments["args"] ?? new JArray() });
            operation.Fail("HOST_UNAVAILABLE", (string)result["message"]);
            lock (state.Sync) state.Operations[operation.Id] = operation;
            result["operationId"] = operation.Id;
            result["operationState"] = "not_started";
            result["macroName"] = macro;
            return result;
        }

        private static JObject ListUserforms(JObject arguments)
        {
            var workspace = Workspace.From(arguments);
            if (workspace == null) return NoWorkspace();
            var forms = new JArray(workspace.FormNames().Select(name => new JObject
            {
                ["name"] = name,
                ["frmPath"] = File.Exists(workspace.FormFile(name, ".frm")) ? workspace.FormFile(name, ".frm") : null,
                ["yamlPath"] = File.Exists(workspace.FormFile(name, ".yaml")) ? workspace.FormFile(name, ".yaml") : null
            }));
            return new JObject { ["success"] = true, ["source"] = "workspace", ["workspacePath"] = workspace.Root, ["count"] = forms.Count, ["forms"] = forms };
        }

        private static JObject GetUserformYaml(JObject arguments)
        {
            var workspace = Workspace.From(arguments);
            if (workspace == null) return NoWorkspace();
            string form = (string)arguments["formName"];
            form = workspace.FormNames().FirstOrDefault(name => string.Equals(name, form, StringComparison.OrdinalIgnoreCase));
            if (form == null) return Failure("FORM_NOT_FOUND", "No UserForm " + arguments["formName"] + " in " + Path.Combine(workspace.Root, Workspace.FormsFolder) + " or vba_project.json.");
            string path = workspace.FormFile(form, ".yaml");
            if ((bool?)arguments["fresh"] == true || !File.Exists(path))
                return HostUnavailable("get_userform_yaml", arguments, null, (bool?)arguments["fresh"] == true ? "A fresh layout is read from the VBE designer." : "No exported layout " + path + "; the layout is read from the VBE designer.");
            return new JObject { ["success"] = true, ["source"] = "workspace", ["formName"] = form, ["workspacePath"] = workspace.Root, ["yamlPath"] = path, ["yaml"] = File.ReadAllText(path, Encoding.UTF8) };
        }

        private JObject PreviewYaml(JObject arguments, bool apply)
        {
            string yaml = (string)arguments["yaml"];
            var layout = FormLayout.Check(yaml);
            if (layout.Errors.Count > 0)
            {
                var invalid = Failure("YAML_INVALID", "UserForm YAML does not fit the protocol: " + string.Join("; ", layout.Errors.Take(5)));
                invalid["errors"] = new JArray(layout.Errors);
                invalid["yamlPath"] = arguments["yamlPath"];
                return invalid;
            }
            var details = new JObject
            {
                ["formName"] = layout.FormName,
                ["yamlPath"] = arguments["yamlPath"],
                ["controlCount"] = layout.ControlCount,
                ["controlTypes"] = JObject.FromObject(layout.ControlCounts),
                ["theme"] = arguments["theme"] ?? "native",
                ["showAfterGenerate"] = arguments["show_after_generate"] ?? true
            };
            if (apply || (bool?)arguments["skip_preview"] == true)
            {
                var result = HostUnavailable(apply ? "apply_userform_yaml" : "preview_userform_yaml", arguments, null, "Layout of " + layout.FormName + " checked (" + layout.ControlCount + " controls); applying it needs the VBE.");
                result.Merge(details);
                return result;
            }
            lock (state.Sync)
            {
                // Without force_preview an unchanged layout keeps its open preview.
                var same = state.Operations.Values.FirstOrDefault(o => o.Tool == "preview_userform_yaml" && o.IsOpen && o.Input == yaml && (string)o.Details["theme"] == (string)details["theme"]);
                if (same != null && (bool?)arguments["force_preview"] != true)
                {
                    var snapshot = same.Snapshot();
                    snapshot["unchanged"] = true;
                    return snapshot;
                }
                var operation = new Operation("preview_userform_yaml", "previewing", details)
                {
                    Input = yaml,
                    Message = "Layout of " + layout.FormName + " checked (" + layout.ControlCount + " controls); preview open for " + Operation.PreviewWindowMs + " ms for userform_preview_action select_theme/generate."
                };
                state.Operations[operation.Id] = operation;
                return operation.Snapshot();
            }
        }

        private JObject PreviewAction(JObject arguments)
        {
            string action = (string)arguments["action"];
            lock (state.Sync)
            {
                var previews = state.Operations.Values.Where(o => o.Tool == "preview_userform_yaml").OrderBy(o => o.CreatedUtc).ToList();
                if (action == "status") return new JObject { ["success"] = true, ["previews"] = new JArray(previews.Select(o => o.Snapshot())) };
                if (action != "select_theme" && action != "generate") throw new ArgumentException("action must be status, select_theme or generate");
                string id = arguments["operationId"]?.ToString();
                var operation = previews.FirstOrDefault(o => o.Id == id);
                if (operation == null) return Failure("OPERATION_NOT_FOUND", "No preview " + (id ?? "(operationId missing)") + " in this server instance.");
                if (!operation.IsOpen) return Failure("PREVIEW_CLOSED", "Preview " + id + " is " + operation.Status + ".");
                if (action == "generate") operation.EndPreview("Generate requested.");
                else if (string.IsNullOrWhiteSpace((string)arguments["theme"])) throw new ArgumentException("select_theme requires theme");
                else operation.Details["theme"] = (string)arguments["theme"];
                return operation.Snapshot();
            }
        }

        private JObject LaunchRestartHost(JObject arguments)
        {
            string action = (string)arguments["action"];
            if (action != "check" && action != "check_reopen" && action != "launch") throw new ArgumentException("action must be check, check_reopen or launch");
            var workspace = Workspace.From(new JObject { ["workspacePath"] = arguments["workspacePath"] });
            if (workspace == null) return NoWorkspace();
            var session = workspace.ReadSession();
            string executable = (string)session?["hostExecutable"], file = workspace.HostFilePath;
            if (session == null) return Failure("HOST_RECORD_MISSING", "No readable " + workspace.SessionPath + ".");
            if (file == null || !File.Exists(file)) return Failure("HOST_FILE_NOT_FOUND", "HostFile " + (file ?? "(empty)") + " does not exist.");
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return Failure("HOST_EXECUTABLE_NOT_FOUND", "Recorded host " + (executable ?? "(empty)") + " does not exist.");
            var result = new JObject { ["success"] = true, ["action"] = action, ["hostExecutable"] = executable, ["hostFilePath"] = file, ["launchServerPid"] = state.ServerPid };
            if (action != "launch")
            {
                result["message"] = "The server can launch " + executable + " with " + file + ".";
                return result;
            }
            string launchId = (string)arguments["launchId"];
            if (string.IsNullOrWhiteSpace(launchId)) throw new ArgumentException("launch requires launchId");
            // The CLI records the launchId before it asks for the launch, so any other id is stale.
            if (!string.Equals((string)session["restartLaunchId"], launchId, StringComparison.OrdinalIgnoreCase))
                return Failure("LAUNCH_ID_MISMATCH", "launchId " + launchId + " is not the one recorded in " + workspace.SessionPath + ".");
            lock (state.Sync)
            {
                if (state.Launches.TryGetValue(launchId, out int earlier))
                {
                    var repeated = Failure("LAUNCH_ALREADY_SUBMITTED", "launchId " + launchId + " was already launched as process " + earlier + "; not launched again.");
                    repeated["launchedProcessId"] = earlier;
                    return repeated;
                }
                try
                {
                    using (var process = Process.Start(new ProcessStartInfo(executable, "\"" + file + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) }))
                    {
                        state.Launches[launchId] = process.Id;
                        result["launchedProcessId"] = process.Id;
                    }
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
                {
                    return Failure("LAUNCH_FAILED", "Launching " + executable + " with " + file + " failed: " + ex.Message);
                }
            }
            result["launchId"] = launchId;
            result["message"] = "Launched " + executable + " with " + file + ".";
            return result;
        }

        private static JObject RecoverHostConnection(JObject arguments)
        {
            // Only the host's add-in can register a project, and none connects to this stand-in,
            // so waiting out timeoutMs would change nothing.
            var result = Failure("HOST_CONNECTION_FAILED", "No Office add-in has connected for " + arguments["hostFilePath"] + "; this selrizo-server stand-in does not command Office applications, so the project cannot be registered.");
            result["stage"] = "connection";
            result["hostFilePath"] = arguments["hostFilePath"];
            result["hostExecutable"] = arguments["hostExecutable"];
            return result;
        }

        private static JObject ListVbaModules(JObject arguments)
        {
            var workspace = Workspace.From(arguments);
            if (workspace == null) return NoWorkspace();
            var modules = workspace.ManifestModules();
            return new JObject { ["success"] = true, ["source"] = "workspace", ["workspacePath"] = workspace.Root, ["count"] = modules.Count, ["modules"] = modules };
        }
    }
}
