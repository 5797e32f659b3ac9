/*
 * Inserts or replaces the UiAdapter block in a form's VBA source, using an embedded template with
 * {{FORM}} set to the form name. With no markers, the block is appended after a blank line, unless
 * the source already uses a reserved adapter name. With exactly one begin marker followed by one
 * end marker, the marked span is replaced. Any other marker layout throws and leaves the source as
 * it was.
 */
using System;using System.IO;using System.Text;using System.Text.RegularExpressions;
namespace talrario {
internal static class FormUiAdapter {
    private const string Begin = "' @SELRIZO UiAdapter begin";
    private const string End = "' @SELRIZO UiAdapter end";
    internal static string Merge(string source, string formName) {
        if (!Regex.IsMatch(formName, @"^[\p{L}_][\p{L}\p{N}_]*$") || formName.Length > 40) throw new ArgumentException("窗体名称不是有效的 VBA 标识符。");
        string body;
        // If the resource is missing, the stream is null and the StreamReader constructor throws
        // ArgumentNullException.
        using (Stream stream = typeof(FormUiAdapter).Assembly.GetManifestResourceStream("talrario.FormTest.UiAdapter.bas")) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) body = reader.ReadToEnd().Replace("{{FORM}}", formName);
        int begin = source.IndexOf(Begin, StringComparison.Ordinal), end = source.IndexOf(End, StringComparison.Ordinal);
        if (begin < 0 && end < 0) {
            if (Regex.IsMatch(source,@"\b(?:SELRIZO_UiWrite|SELRIZO_UiFind|SELRIZO_UiGeometry|SELRIZO_UiGeomChildren|SELRIZO_UiGeomScroll|SELRIZO_UiGeomAttr)\b",RegexOptions.IgnoreCase)) throw new ArgumentException("UI 适配器保留名称已被用户代码占用，未覆盖。");
            return source.TrimEnd() + "\r\n\r\n" + body;
        }
        // This rejects one marker without the other, an end before the begin, or a second copy of
        // either marker.
        if (begin < 0 || end < begin || source.IndexOf(Begin, begin + Begin.Length, StringComparison.Ordinal) >= 0 || source.IndexOf(End, end + End.Length, StringComparison.Ordinal) >= 0) throw new ArgumentException("UI 适配器标记损坏，未覆盖。");
        // The text after the end marker, including its line break, is kept after the new block.
        return source.Substring(0, begin) + body.TrimEnd() + source.Substring(end + End.Length);
    }
}
}
