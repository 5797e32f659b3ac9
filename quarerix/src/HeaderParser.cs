/*
 * Finds where a script's leading header ends so the code can be split at that point. FindHeaderEnd
 * walks the text line by line: after any blank lines it accepts an optional "option"/"explicit"
 * pair, then an optional begin ... end block, then a run of "@" directive lines. It returns the
 * character offset just past the last consumed line, including that line's break, and GetHeader
 * and StripHeader both cut the text at that offset.
 */
using System;
using System.Text.RegularExpressions;

internal static class HeaderParser
{
    private static readonly Regex HeaderLine = new Regex(
        @"\A(@encoding\s+|@ignoredim|@[a-zA-Z_][\w]*(\s*=\s*([-]?\d+(\.\d+)?|""[^""]*""))?)\Z",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    internal static int FindHeaderEnd(string code)
    {
        // Each match is one line including its terminator (\r\n, \r or \n); a final line with no
        // terminator is caught by the second alternative.
        var lines = Regex.Matches(code ?? string.Empty, @"[^\r\n]*(?:\r\n?|\n)|[^\r\n]+$");
        var index = 0;
        while (index < lines.Count && GetLineText(lines[index]).Length == 0)
            index++;
        var start = index;
        if (index < lines.Count &&
            string.Equals(GetLineText(lines[index]),
                "option", StringComparison.OrdinalIgnoreCase)) index++;
        // "explicit" may appear anywhere in the line, so a one-line "Option Explicit" is consumed
        // here as well.
        if (index < lines.Count &&
            Regex.IsMatch(GetLineText(lines[index]),
                "explicit", RegexOptions.IgnoreCase))
        {
            index++;
            while (index < lines.Count && GetLineText(lines[index]).Length == 0)
                index++;
        }

        // Without a preceding option/explicit line, only a line that is exactly "begin" opens a
        // block.
        var hasBlock = index < lines.Count &&
                       Regex.IsMatch(GetLineText(lines[index]), @"^begin\b", RegexOptions.IgnoreCase) &&
                       (index != start || Regex.IsMatch(GetLineText(lines[index]), @"^begin\s*$", RegexOptions.IgnoreCase));
        var end = 0;
        if (hasBlock)
        {
            var depth = 0;
            var closed = false;
            for (; index < lines.Count; index++)
            {
                var text = GetLineText(lines[index]);
                // Lines starting with "begin" raise the depth and bare "end" lines lower it, and
                // the block ends when depth returns to zero. For example, begin, begin x, end, end
                // closes at the second end.
                if (Regex.IsMatch(text, @"^begin\b", RegexOptions.IgnoreCase))
                    depth++;
                else if (string.Equals(text, "end", StringComparison.OrdinalIgnoreCase))
                    depth--;
                if (depth == 0)
                {
                    end = lines[index].Index + lines[index].Length;
                    index++;
                    closed = true;
                    break;
                }
            }
            if (!closed)
                throw new ArgumentException("Header block is not closed.");
        }
        else
        {
            // With no block, the option/explicit lines are not kept, so "Option Explicit" on its
            // own yields an offset of 0.
            index = start;
        }

        var next = index;
        while (next < lines.Count && GetLineText(lines[next]).Length == 0)
            next++;
        if (next < lines.Count && HeaderLine.IsMatch(lines[next].Value.TrimEnd('\r', '\n')))
        {
            for (index = next; index < lines.Count; index++)
            {
                // Blank lines between or after directives are consumed too, so trailing blank
                // lines become part of the header.
                if (GetLineText(lines[index]).Length != 0 && !HeaderLine.IsMatch(lines[index].Value.TrimEnd('\r', '\n')))
                    break;
                end = lines[index].Index + lines[index].Length;
            }
        }
        return end;
    }

    private static string GetLineText(Match line)
    {
        return line.Value.Trim().TrimStart('\uFEFF');
    }

    internal static string StripHeader(string code)
    {
        code = code ?? string.Empty;
        // HeaderLine is anchored with \A and \Z, which Multiline doesn't change, so the replace
        // only empties the remainder when all of it is one directive-shaped line.
        return HeaderLine.Replace(code.Substring(FindHeaderEnd(code)), string.Empty);
    }

    internal static string GetHeader(string code)
    {
        code = code ?? string.Empty;
        return code.Substring(0, FindHeaderEnd(code));
    }
}
