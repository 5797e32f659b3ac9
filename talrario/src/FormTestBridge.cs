/*
 * Parses the code section of a VBA form export, and generates or strips a marker-delimited
 * dispatcher function that lets a test harness fire chosen event Subs and read chosen module-level
 * variables. Remove cuts out any previous block. Inspect scans the remaining lines for Sub
 * signatures and module variables and gives each unsupported one an error text. Merge picks the
 * requested names from that scan, rejects any entry that carries an error, and appends a freshly
 * generated SELRIZO_TestBridge between the Begin and End markers. Inspect and Merge both call
 * Remove first, so repeated Merges replace the block instead of stacking copies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace talrario {
    static class FormTestBridge {
        /// <summary>
        /// Remove and Merge find these markers with ordinal, case-sensitive search, so the text
        /// must match exactly, including the leading apostrophe that makes each one a VBA comment.
        /// </summary>
        internal const string Begin = "' @SELRIZO FormTest bridge begin", End = "' @SELRIZO FormTest bridge end";
        /// <summary>
        /// VBA identifier pattern: a Unicode letter or underscore, then letters, digits or
        /// underscores, so non-Latin names such as Chinese control names are accepted.
        /// </summary>
        const string Id = @"[\p{L}_][\p{L}\p{N}_]*";
        /// <summary>
        /// Compared case-insensitively. Every event argument must have one of these types, and a
        /// state variable of one of these types gets IsObject false.
        /// </summary>
        static readonly HashSet<string> Scalars = new HashSet<string>(new[] { "Byte", "Integer", "Long", "LongLong", "LongPtr", "Single", "Double", "Currency", "Date", "String", "Boolean", "Variant" }, System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-scalar state types accepted without error; any other type name, such as a
        /// user-defined Type, gets an error asking for a snapshot method.
        /// </summary>
        static readonly HashSet<string> Objects = new HashSet<string>(new[] { "Object", "Collection", "Scripting.Dictionary", "Worksheet", "Excel.Worksheet", "Workbook", "Excel.Workbook", "Range", "Excel.Range", "MSForms.Control" }, System.StringComparer.OrdinalIgnoreCase);
        internal sealed class Argument { internal string Name, Type; internal bool ByValue; }
        /// <summary>
        /// Error stays null when the Sub can be dispatched; otherwise it holds the reason shown to
        /// the user, and Merge refuses that name.
        /// </summary>
        internal sealed class Procedure { internal string Name, Error; internal readonly List<Argument> Arguments = new List<Argument>(); }
        internal sealed class State { internal string Name, Type, Error; internal bool IsObject; }
        internal sealed class Inspection { internal readonly List<Procedure> Events = new List<Procedure>(); internal readonly List<State> States = new List<State>(); }

        /// <summary>
        /// Returns the source without the managed block and without the line break after the End
        /// marker; a leading BOM is stripped and null becomes empty. With neither marker present
        /// the text comes back unchanged. It throws on a lone marker, on End before Begin, on a
        /// second Begin or End, or on a marker that does not start a line.
        /// </summary>
        internal static string Remove(string source) {
            source = (source ?? "").TrimStart('\uFEFF');
            int start = source.IndexOf(Begin, System.StringComparison.Ordinal), end = source.IndexOf(End, System.StringComparison.Ordinal);
            if (start < 0 && end < 0) return source;
            if (start < 0 || end < start || source.IndexOf(Begin, start + Begin.Length, System.StringComparison.Ordinal) >= 0 || source.IndexOf(End, end + End.Length, System.StringComparison.Ordinal) >= 0)
                throw new System.ArgumentException("窗体测试受管理块标记损坏，原代码未修改。");
            if ((start > 0 && source[start - 1] != '\n') || (end > 0 && source[end - 1] != '\n')) throw new System.ArgumentException("窗体测试标记必须独占一行。");
            // Skipping one following CRLF or LF lets a Merge then Remove round trip leave no extra
            // blank line where the block was.
            int after = end + End.Length; if (after < source.Length && source[after] == '\r') after++; if (after < source.Length && source[after] == '\n') after++;
            return source.Remove(start, after - start);
        }

        /// <summary>
        /// Scans line by line with three pieces of state: conditional counts nested #If blocks,
        /// inType is set between Type/Enum and its End, and inEvent is set inside any Sub, Function
        /// or Property body so local Dims are not taken as form state.
        /// </summary>
        internal static Inspection Inspect(string source) {
            source = Remove(source);
            // Line continuations (space or tab, underscore, newline) are first joined into one
            // space, so a Sub header spread over several lines is matched as a single line.
            var result = new Inspection(); bool inEvent = false, inType = false; var lines = Regex.Replace(source.Replace("\r\n", "\n"), @"[ \t]+_\n[ \t]*", " ").Split('\n'); int conditional = 0;
            foreach (var raw in lines) {
                string line = WithoutComment(raw).Trim();
                if (Regex.IsMatch(line, @"^#If\b", RegexOptions.IgnoreCase)) conditional++;
                if (Regex.IsMatch(line, @"^#End\s+If\b", RegexOptions.IgnoreCase)) conditional--;
                if (Regex.IsMatch(line, @"^(?:Private\s+|Public\s+)?(?:Type|Enum)\b", RegexOptions.IgnoreCase)) inType = true;
                if (Regex.IsMatch(line, @"^End\s+(?:Type|Enum)\b", RegexOptions.IgnoreCase)) { inType = false; continue; }
                // Function and Property headers only open a body; only Subs are recorded as
                // dispatchable events.
                var proc = Regex.Match(line, @"^(?:(?:Private|Public|Friend|Static)\s+)*(Sub|Function|Property\s+(?:Get|Let|Set))\s+(" + Id + @")\b", RegexOptions.IgnoreCase);
                if (proc.Success) {
                    inEvent = true;
                    if (proc.Groups[1].Value.Equals("Sub", System.StringComparison.OrdinalIgnoreCase)) {
                        var p = new Procedure { Name = proc.Groups[2].Value };
                        // The whole argument list in parentheses must end the line, so a
                        // single-line Sub such as 'Sub A(): X: End Sub' fails here and gets an
                        // error.
                        var signature = Regex.Match(line, @"^(?:(?:Private|Public|Friend|Static)\s+)*Sub\s+" + Id + @"\s*\((.*)\)\s*$", RegexOptions.IgnoreCase);
                        if (conditional > 0 || !signature.Success) p.Error = "不支持条件编译或单行过程声明";
                        else if (!string.IsNullOrWhiteSpace(signature.Groups[1].Value))
                            foreach (var part in Split(signature.Groups[1].Value)) {
                                // Optional and ParamArray fail this pattern, because the keyword
                                // is read as the name and the next word is not As. An untyped
                                // argument becomes Variant, and one without ByVal is treated as
                                // ByRef.
                                var m = Regex.Match(part.Trim(), @"^(?:(ByVal|ByRef)\s+)?(" + Id + @")(?:\s+As\s+([\w.]+))?$", RegexOptions.IgnoreCase);
                                string type = m.Success && m.Groups[3].Success ? m.Groups[3].Value : "Variant";
                                // The first bad argument sets the error and stops the loop;
                                // arguments already added stay, but Merge rejects the Sub anyway.
                                if (!m.Success || !Scalars.Contains(type)) { p.Error = "参数仅支持无 Optional/ParamArray 的标量或 Variant；对象事件请使用明确的手写适配"; break; }
                                p.Arguments.Add(new Argument { Name = m.Groups[2].Value, Type = type, ByValue = m.Groups[1].Value.Equals("ByVal", System.StringComparison.OrdinalIgnoreCase) });
                            }
                        result.Events.Add(p);
                    }
                    // A header that closes itself on the same line ends the body at once.
                    if (Regex.IsMatch(line, @":\s*End\s+(?:Sub|Function|Property)\s*$", RegexOptions.IgnoreCase)) inEvent = false;
                    continue;
                }
                if (Regex.IsMatch(line, @"^End\s+(?:Sub|Function|Property)\b", RegexOptions.IgnoreCase)) { inEvent = false; continue; }
                if (!inEvent && !inType) {
                    // Module-level declarations only. The lookahead leaves out Const, Declare and
                    // WithEvents, and Sub/Function headers never get here because the procedure
                    // branch continues first.
                    var dim = Regex.Match(line, @"^(?:Private|Public|Dim|Global)\s+(?!Const\b|Declare\b|WithEvents\b)(.+)$", RegexOptions.IgnoreCase);
                    if (dim.Success) foreach (var part in Split(dim.Groups[1].Value)) {
                        // Group 2 catches array bounds such as 'mItems(1 To 5)' and group 3 the
                        // type name, with an optional New skipped.
                        var m = Regex.Match(part.Trim(), @"^(" + Id + @")(\([^)]*\))?(?:\s+As\s+(?:New\s+)?([\w.]+))?$", RegexOptions.IgnoreCase);
                        if (m.Success) {
                            string type = m.Groups[3].Success ? m.Groups[3].Value : "Variant";
                            // Errors take priority in this order: conditional compilation, then
                            // arrays, then types in neither set. For example, 'Private mRows As
                            // MyRow' gets the custom-type error and IsObject true.
                            result.States.Add(new State { Name = m.Groups[1].Value, Type = type, IsObject = !Scalars.Contains(type), Error = conditional > 0 ? "不支持条件编译中的变量" : m.Groups[2].Success ? "数组请在窗体中提供明确的快照方法" : !Scalars.Contains(type) && !Objects.Contains(type) ? "自定义类型请提供明确的快照方法，或使用 Object/Variant 变量" : null });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the form code with a freshly generated bridge appended. It throws when the file
        /// has form header lines, is a private module or already uses the reserved name, or when a
        /// requested name is missing, duplicated or unsupported.
        /// </summary>
        internal static string Merge(string source, IEnumerable<string> eventNames, IEnumerable<string> stateNames) {
            string clean = Remove(source);
            if (Regex.IsMatch(clean, @"(?im)^\s*(?:VERSION\b|Begin\s+\{|Attribute\s+VB_)") || Regex.IsMatch(clean, @"(?im)^\s*Option\s+Private\s+Module\b")) throw new System.ArgumentException("请使用 SELRIZO 导出的 code-only .frm 文件。");
            // Strings and comments are blanked first, so the reserved name inside a literal or
            // comment does not block Merge.
            if (Regex.IsMatch(WithoutStringsAndComments(clean), @"\bSELRIZO_TestBridge\b", RegexOptions.IgnoreCase)) throw new System.ArgumentException("原代码含有保留名称 SELRIZO_TestBridge，原代码未修改。");
            var inspection = Inspect(clean);
            var events = Select(eventNames, inspection.Events, p => p.Name);
            var states = Select(stateNames, inspection.States, p => p.Name);
            foreach (var p in events) if (p.Error != null) throw new System.ArgumentException(p.Name + ": " + p.Error);
            foreach (var p in states) if (p.Error != null) throw new System.ArgumentException(p.Name + ": " + p.Error);
            var sb = new StringBuilder();
            sb.AppendLine(Begin);
            sb.AppendLine("' Generated dispatcher only. Write scenarios/assertions in standard modules; prepare again after changing signatures.");
            sb.AppendLine("Public Function SELRIZO_TestBridge(ByVal vbftOperation As String, ByVal vbftMember As String, ByRef vbftArgs As Variant) As Object");
            // One typed local per event argument, named vbft<event index>_<argument index>; the
            // second argument of the first event is vbft0_1. Assigning the Variant element to it
            // converts the value to the declared type.
            for (int e = 0; e < events.Count; e++) for (int i = 0; i < events[e].Arguments.Count; i++) sb.AppendLine("    Dim vbft" + e + "_" + i + " As " + events[e].Arguments[i].Type);
            sb.AppendLine("    On Error GoTo vbftFailure");
            // Cases compare against lower-cased 'operation:member' text, and member names are
            // lower-cased when emitted, so lookups ignore case.
            sb.AppendLine("    Select Case LCase$(vbftOperation & \":\" & vbftMember)");
            for (int e = 0; e < events.Count; e++) {
                var p = events[e];
                if (p.Arguments.Count == 0) sb.AppendLine("        Case \"event:" + p.Name.ToLowerInvariant() + "\": FTRequireArgs vbftArgs, 0: " + p.Name);
                else {
                    sb.AppendLine("        Case \"event:" + p.Name.ToLowerInvariant() + "\"");
                    sb.AppendLine("            FTRequireArgs vbftArgs, " + p.Arguments.Count);
                    // Offsetting by LBound accepts argument arrays whose lower bound is not zero.
                    for (int i = 0; i < p.Arguments.Count; i++) sb.AppendLine("            vbft" + e + "_" + i + " = vbftArgs(LBound(vbftArgs) + " + i + ")");
                    sb.AppendLine("            " + p.Name + (p.Arguments.Count == 0 ? "" : " " + string.Join(", ", Enumerable.Range(0, p.Arguments.Count).Select(a => "vbft" + e + "_" + a))));
                    // ByRef arguments are copied back after the call, so the caller sees values
                    // the handler changed.
                    for (int i = 0; i < p.Arguments.Count; i++) if (!p.Arguments[i].ByValue) sb.AppendLine("            vbftArgs(LBound(vbftArgs) + " + i + ") = vbft" + e + "_" + i);
                }
            }
            // State cases return the variable's wrapped value and exit at once, skipping the
            // generic True result below.
            foreach (var p in states) sb.AppendLine("        Case \"state:" + p.Name.ToLowerInvariant() + "\": FTRequireArgs vbftArgs, 0: Set SELRIZO_TestBridge = FTBridgeResult(" + p.Name + "): Exit Function");
            sb.AppendLine("        Case Else: Err.Raise vbObjectError + 28801, \"SELRIZO.FormTest\", \"Unmapped operation: \" & vbftOperation & \":\" & vbftMember");
            sb.AppendLine("    End Select");
            sb.AppendLine("    Set SELRIZO_TestBridge = FTBridgeResult(True)");
            sb.AppendLine("    Exit Function"); sb.AppendLine("vbftFailure:"); sb.AppendLine("    Set SELRIZO_TestBridge = FTBridgeError(Err.Number, Err.Source, Err.Description)"); sb.AppendLine("End Function");
            sb.AppendLine(End);
            // All line breaks in the block are normalised to CRLF, and one blank line separates
            // the trimmed source from the Begin marker.
            return clean.TrimEnd() + "\r\n\r\n" + sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Maps requested names, in request order, to inspected entries; null names give an empty
        /// list. Each name must be an identifier, appear once ignoring case, and match exactly one
        /// candidate, so an empty item from 'a,,b' or two Subs with the same name both throw.
        /// </summary>
        static List<T> Select<T>(IEnumerable<string> names, IEnumerable<T> candidates, System.Func<T, string> name) {
            var result = new List<T>(); var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var value in names ?? Enumerable.Empty<string>()) {
                if (!Regex.IsMatch(value, @"^" + Id + "$")) throw new System.ArgumentException("无效的 VBA 标识符: " + value);
                if (!seen.Add(value)) throw new System.ArgumentException("重复映射: " + value);
                var matches = candidates.Where(p => name(p).Equals(value, System.StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count != 1) throw new System.ArgumentException("声明不存在或不唯一: " + value);
                result.Add(matches[0]);
            }
            return result;
        }

        /// <summary>
        /// Splits at commas outside double quotes and parentheses; 'a(1, 2), b' yields 'a(1, 2)'
        /// and ' b'. It always yields at least one piece, possibly empty.
        /// </summary>
        static IEnumerable<string> Split(string text) {
            int start = 0, depth = 0; bool quoted = false;
            for (int i = 0; i < text.Length; i++) {
                if (text[i] == '"') quoted = !quoted;
                if (!quoted) { if (text[i] == '(') depth++; if (text[i] == ')') depth--; if (text[i] == ',' && depth == 0) { yield return text.Substring(start, i - start); start = i + 1; } }
            }
            yield return text.Substring(start);
        }

        /// <summary>
        /// Cuts the line at the first apostrophe outside a string; a doubled quote toggles twice,
        /// which keeps the string state correct. A line starting with Rem becomes empty.
        /// </summary>
        static string WithoutComment(string line) {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++) { if (line[i] == '"') quoted = !quoted; if (line[i] == '\'' && !quoted) return line.Substring(0, i); }
            return Regex.IsMatch(line, @"^\s*Rem(?:\s|$)", RegexOptions.IgnoreCase) ? "" : line;
        }

        static string WithoutStringsAndComments(string source) {
            // Also deletes string literals, doubled quotes inside them included, so only code
            // tokens remain for the reserved-name check.
            return string.Join("\n", source.Split('\n').Select(WithoutComment).Select(s => Regex.Replace(s, "\"(?:[^\"]|\"\")*\"", "")));
        }
    }
}
