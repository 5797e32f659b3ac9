/*
 * Calls the UiAdapter routines in a form's test module through Program.CallFormUiMacro. Both entry
 * points find the module file under the workspace's 模块 folder via ModuleName and check its text
 * before calling anything. ReadGeometry returns null when the geometry function is absent and
 * throws FormGeometryReadException on an unconfirmed or empty reply. Write reports every outcome,
 * including exceptions, through FormControlWriteResult.
 */
using System;using System.Globalization;using System.IO;using System.Text;using vba_uitest.Contracts;using vba_uitest.Runtime;
using Newtonsoft.Json.Linq;
namespace talrario {
internal static class FormUiBridgeClient {
    /// <summary>
    /// Matches the begin marker FormUiAdapter writes, so its presence in the file shows the adapter
    /// was merged.
    /// </summary>
    private const string Begin = "' @SELRIZO UiAdapter begin";
    internal static string ReadGeometry(FormGeometryRequest request) {
        string module = FormTestScaffold.ModuleName(request.FormName);
        string path = Path.Combine(request.WorkspacePath, "模块", module + ".bas");
        // Null here means no geometry function was found, which callers can tell apart from a
        // failed call that throws.
        if (!File.Exists(path) || !File.ReadAllText(path, Encoding.UTF8).Contains("Public Function SELRIZO_UiGeometry()")) return null;
        return ReadGeometryReply(Program.CallFormUiMacro(request.WorkspacePath, new JObject{["macroName"]=module+".SELRIZO_UiGeometry",["args"]=new JArray()}, request.TimeoutMs));
    }
    internal static string ReadGeometryReply(JObject reply) {
        var value = reply["returnValue"];
        // A missing success field counts as false, and the state must be exactly "completed".
        bool completed = ((bool?)reply["success"]?.Value<bool>() ?? false) && reply["operationState"]?.ToString() == "completed";
        bool valid = value != null && value.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)value);
        if (!completed || !valid) {
            // A completed call with a bad value gets a fixed explanation. Otherwise the reply's
            // own message is used, or a default that says to query the operationId instead of
            // replaying.
            string message = completed ? "运行时几何快照宏已完成，但 returnValue 缺失、为空或不是字符串；尚未执行控件动作。请检查该 Function 的返回值，不能以 get_userform_xml 的设计布局代替运行时快照。" : reply["message"]?.ToString() ?? "运行时几何快照未确认完成；查询原 operationId，不要自动重放。";
            // Operation id, state and any error screenshots travel on the exception so the caller
            // can follow up on the same operation.
            var failure = new FormGeometryReadException(message){OperationId=reply["operationId"]?.ToString(),OperationState=reply["operationState"]?.ToString()};
            if (reply["errorScreenshots"] is JArray shots) foreach (var shot in shots) failure.ErrorScreenshots.Add(shot.ToString());
            throw failure;
        }
        return (string)value;
    }
    internal static FormControlWriteResult Write(FormControlWrite request) {
        try {
            string module = FormTestScaffold.ModuleName(request.FormName),path=Path.Combine(request.WorkspacePath,"模块",module+".bas");
            if (!File.Exists(path)||!File.ReadAllText(path,Encoding.UTF8).Contains(Begin)) return new FormControlWriteResult{Error=new ToolError{Code="form_bridge_unavailable",Message="请先 form-test prepare --form <目标.frm>，再显式同步 "+module+"；未写入、未回退物理输入。"}};
            // The index is formatted with the invariant culture, so the macro receives the same
            // text under any locale.
            var args=new JObject{["macroName"]=module+".SELRIZO_UiWrite",["args"]=new JArray(request.ControlPath,request.Operation,request.Value,request.Index.ToString(CultureInfo.InvariantCulture))};
            var reply=Program.CallFormUiMacro(request.WorkspacePath,args,request.TimeoutMs);
            // Success needs all three: success true, state "completed" and a returnValue of
            // exactly "ok". Any other return text counts as a failure.
            var r=new FormControlWriteResult{Success=reply["success"]?.Value<bool>()==true&&reply["operationState"]?.ToString()=="completed"&&reply["returnValue"]?.ToString()=="ok",OperationId=reply["operationId"]?.ToString(),OperationState=reply["operationState"]?.ToString()};
            if(reply["errorScreenshots"] is JArray shots) foreach(var shot in shots) r.ErrorScreenshots.Add(shot.ToString());
            if(!r.Success) r.Error=new ToolError{Code=reply["errorCode"]?.ToString()??"form_bridge_write_failed",Message=reply["message"]?.ToString()??"VBA 写入未确认完成，查询 operationId；不要重放。"};
            return r;
        } catch(Exception ex) { return new FormControlWriteResult{OperationId=ex.Data["operationId"]?.ToString(),Error=new ToolError{Code="form_bridge_write_failed",Message=ex.Message+"；结果可能未知，不要重放。"}}; }
    }
}
}
