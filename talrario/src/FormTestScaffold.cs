/*
 * Produces VBA source for form tests. ModuleName gives each form a test module name of at most 31
 * characters. Standalone rewrites a form's bridge region so it carries private, prefixed copies of
 * four helpers taken from the runtime source. Generate emits a scaffold module that finds the
 * single loaded form instance and calls that form's SELRIZO_TestBridge. It adds commented examples
 * for each selected event and state.
 */
using System;using System.Linq;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;
using System.IO;

namespace talrario {
internal static class FormTestScaffold {
    internal static string ModuleName(string formName) {
        // "mVBTest_" is 8 characters, so names up to 23 characters yield at most 31 characters.
        if (formName.Length <= 23) return "mVBTest_" + formName;
        // Longer names keep their first 16 characters plus "_" and 6 hex digits of the SHA-256 of
        // the UTF-8 name: 8 + 16 + 1 + 6 = 31. Two long names sharing a 16-character prefix still
        // get different suffixes unless their hashes agree in those digits.
        using (var sha = SHA256.Create()) return "mVBTest_" + formName.Substring(0,16) + "_" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(formName))).Replace("-","").Substring(0,6);
    }
    internal static string Standalone(string bridge, string runtime) {
        var helpers = new StringBuilder();
        foreach (var name in new[] { "FTArgCount", "FTRequireArgs", "FTBridgeResult", "FTBridgeError" }) {
            // In (?ms) mode, ^ matches at each line start and . crosses newlines. The lazy match
            // runs from the helper's declaration to the first following End Function or End Sub
            // line. It takes trailing spaces but not the line break, and \b stops a longer name
            // from matching.
            var m = Regex.Match(runtime, @"(?ms)^Public (?:Function|Sub) "+name+@"\b.*?^End (?:Function|Sub)[^\S\r\n]*");
            // All four helpers must exist in the runtime text, otherwise nothing is generated.
            if (!m.Success) throw new ArgumentException("Missing bridge helper: " + name);
            // Demoting to Private keeps the copies visible only inside the module they are pasted
            // into.
            helpers.AppendLine(m.Value.Replace("Public Function", "Private Function").Replace("Public Sub", "Private Sub"));
        }
        // cleared is the text returned by FormTestBridge.Remove and is used only for the
        // reserved-name check below.
        var cleared = FormTestBridge.Remove(bridge);
        // If the begin marker is absent, start is -1 and the Substring below throws
        // ArgumentOutOfRangeException.
        int start = bridge.IndexOf("' @SELRIZO FormTest bridge begin", StringComparison.Ordinal);
        // Only the text from the begin marker onward is adapted. The helpers are inserted just
        // before the end marker, so they stay inside the marked region.
        string adapted = bridge.Substring(start).Replace("' @SELRIZO FormTest bridge end", helpers + "' @SELRIZO FormTest bridge end");
        // This renames both the pasted definitions and every call to them inside the region, with
        // a case-sensitive plain text replacement.
        foreach (var name in new[] { "FTArgCount", "FTRequireArgs", "FTBridgeResult", "FTBridgeError" }) adapted = adapted.Replace(name, "SELRIZO_Test_" + name);
        // VBA identifiers are case-insensitive, so the check ignores case. Cleared source that
        // already uses a prefixed name is rejected rather than duplicated.
        if (Regex.IsMatch(cleared, @"\bSELRIZO_Test_FT(?:ArgCount|RequireArgs|BridgeResult|BridgeError)\b", RegexOptions.IgnoreCase)) throw new ArgumentException("原代码含有桥接保留辅助名称，未修改。");
        // Collapsing CRLF to LF before expanding LF turns mixed endings into CRLF without doubling
        // them. Text before the marker is kept verbatim.
        return bridge.Substring(0, start) + adapted.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }
    internal static string Generate(string formName, string[] events, string[] states, FormTestBridge.Inspection inspection) {
        // The name is later spliced into a VBA string literal and TypeName comparison. The
        // identifier pattern and 40-character cap keep quotes and other symbols out.
        if (!Regex.IsMatch(formName,@"^[\p{L}_][\p{L}\p{N}_]*$") || formName.Length > 40) throw new ArgumentException("窗体文件名必须与实际 VBA 窗体名称一致。");
        var sb = new StringBuilder();
        sb.AppendLine("Option Explicit");
        sb.AppendLine("' @SELRIZO temporary business test: " + formName);
        sb.AppendLine("' AI: add inputs, business expectations and output checks for this task. No shared runtime required.");
        sb.AppendLine("' prepare refreshes bridge mappings but NEVER overwrites this module. Archive then delete after debugging.");
        sb.AppendLine("Public Function SELRIZO_TestRun() As String");
        sb.AppendLine("    Dim f As Object, args As Variant, result As Object");
        sb.AppendLine("    ' Use the already loaded instance; never silently create a second form.");
        sb.AppendLine("    Set f = LoadedTarget()");
        sb.AppendLine("    args = Array()");
        sb.AppendLine("    ' Example: replace control names and expectations with actual business requirements:");
        sb.AppendLine("    ' f.Controls(\"txtName\").Text = \"张三\"");
        sb.AppendLine("    ' Nested: f.Controls(\"mpMain\").Pages(0).Controls(\"txtName\").Value = \"张三\"");
        foreach (string selected in events) {
            // Single throws if a selected event is absent from the inspection or matches more than
            // one event name ignoring case.
            var p = inspection.Events.Single(e => e.Name.Equals(selected, StringComparison.OrdinalIgnoreCase));
            sb.AppendLine("    ' " + p.Name + " arguments: " + string.Join(", ", p.Arguments.Select(a => a.Name + " As " + a.Type)));
            // String arguments get "sample" and every other type gets 0. An event taking (Cancel
            // As Integer, Reason As String) yields "' args = Array(0, "sample")".
            sb.AppendLine("    ' args = " + (p.Arguments.Count == 0 ? "Array()" : "Array(" + string.Join(", ", p.Arguments.Select(a => a.Type.Equals("String", StringComparison.OrdinalIgnoreCase) ? "\"sample\"" : "0")) + ")"));
            sb.AppendLine("    ' Set result = Bridge(f, \"event\", \"" + p.Name + "\", args)");
        }
        if (states.Length > 0) sb.AppendLine("    ' args = Array() ' state reads require no arguments");
        foreach (string state in states) sb.AppendLine("    ' Set result = Bridge(f, \"state\", \"" + state + "\", args) ' result(\"value\"); objects require Set");
        sb.AppendLine("    ' If f.Controls(\"txtName\").Text <> \"张三\" Then Err.Raise vbObjectError + 28901, , \"Name mismatch\"");
        sb.AppendLine("    ' ListBox: .List(row, column), .ListIndex; full snapshot: values = .List");
        sb.AppendLine("    ' Inspect worksheet/file outputs too. Restore test data where appropriate.");
        sb.AppendLine("    ' Replace the line below with an explicit result AFTER real business assertions pass.");
        // An unedited scaffold returns this NOT_TESTED text instead of a real result.
        sb.AppendLine("    SELRIZO_TestRun = \"NOT_TESTED: scaffold only; add business assertions before claiming success\"");
        sb.AppendLine("End Function");
        sb.AppendLine("Private Function LoadedTarget() As Object");
        sb.AppendLine("    Dim candidate As Object, found As Object, count As Long");
        // LoadedTarget only scans already loaded forms, so it never loads a new instance. Zero or
        // several matches raise vbObjectError + 28902 with the count.
        sb.AppendLine("    For Each candidate In VBA.UserForms");
        sb.AppendLine("        If StrComp(TypeName(candidate), \""+formName+"\", vbTextCompare) = 0 Then");
        sb.AppendLine("            count = count + 1: Set found = candidate");
        sb.AppendLine("        End If");
        sb.AppendLine("    Next");
        sb.AppendLine("    If count <> 1 Then Err.Raise vbObjectError + 28902, , \"Expected exactly one loaded target form; found \" & count");
        sb.AppendLine("    Set LoadedTarget = found");
        sb.AppendLine("End Function");
        sb.AppendLine("Private Function Bridge(ByVal f As Object, ByVal operation As String, ByVal member As String, ByRef args As Variant) As Object");
        sb.AppendLine("    Dim result As Object");
        sb.AppendLine("    Set result = f.SELRIZO_TestBridge(operation, member, args)");
        // The bridge is expected to return an object keyed by success, number, source and
        // description. A failed call is re-raised as a VBA error built from those fields.
        sb.AppendLine("    If Not CBool(result(\"success\")) Then Err.Raise CLng(result(\"number\")), CStr(result(\"source\")), CStr(result(\"description\"))");
        sb.AppendLine("    Set Bridge = result");
        sb.AppendLine("End Function");
        return sb.ToString();
    }
}
}
