/*
 * Moves the VBA editor's cursor and scroll position to match a sync message that names a project,
 * module, line, column and top line. The code finds the project, then the first component with
 * that name, then its code pane. It activates the pane and sets the caret only when the module or
 * position differs from the current or last applied one by more than two. The pending fields hold
 * the last applied values; they drop repeated messages and stand in for the live pane when another
 * window has focus.
 */
using System;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        private void ApplyCodePaneSelection(SyncMessage info)
        {
            string projectId = info.ProjectId;
            string moduleName = info.ModuleName;
            if (string.IsNullOrEmpty(moduleName)) return;

            // This runs before line, column and top line are read from info, so those reads see
            // any change it makes to the message.
            ClearDisabledSyncFields(info);

            int? line = info.LineNumber;
            int? column = info.ColumnNumber;
            int? topLine = info.TopLineNumber;

            // An unchanged message is dropped at once.
            if (moduleName == pendingModuleName &&
                line == pendingCursorLine && column == pendingCursorColumn && topLine == pendingTopLine)
                return;

            // If another window is in front, not the editor's main window, it is reactivated in
            // the finally block. That also happens on each early return below. If reading the
            // handles fails, weNeedForeground stays false and nothing is restored.
            IntPtr originalForeground = IntPtr.Zero;
            bool weNeedForeground = false;
            try
            {
                try { originalForeground = GetForegroundWindow(); weNeedForeground = originalForeground != IntPtr.Zero && originalForeground != new IntPtr(vbe.MainWindow.HWnd); }
                catch (Exception) { }

                dynamic project = FindProject(projectId, out _);
                if (project == null) return;

                dynamic component = null;
                foreach (var inst in project.VBComponents)
                {
                    // The first component whose Name matches wins; later duplicates are ignored.
                    if (inst.Name == moduleName) { component = inst; break; }
                }

                if (component == null) return;

                dynamic codeModule = component.CodeModule;
                if (codeModule == null) return;

                dynamic codePane = codeModule.CodePane;
                if (codePane == null) return;

                try
                {
                    bool needActivate = true;
                    bool needActivateForPosition = true;

                    // With the editor in front, the live active pane is compared with the target.
                    // Otherwise the remembered pending values are used instead of the pane.
                    if (!weNeedForeground)
                    {
                        try
                        {
                            var curPane = vbe.ActiveCodePane;
                            if (curPane != null && curPane.CodeModule != null)
                            {
                                var parent = curPane.CodeModule.Parent;
                                // The pane is matched by module name only, so a same-named module
                                // in another project also counts as already active.
                                if (parent != null && parent.Name == moduleName)
                                {
                                    needActivate = false;
                                    int csl, csc, cel, cec;
                                    curPane.GetSelection(out csl, out csc, out cel, out cec);
                                    int expectedLine = (int)(line.HasValue ? Math.Min(line.Value, codeModule.CountOfLines) : csl);
                                    int expectedSel = 1;
                                    if (column.HasValue && column.Value > 0)
                                    {
                                        string lineContent = codeModule.Lines[expectedLine, 1];
                                        expectedSel = MeasureDisplayWidth(lineContent, column.Value);
                                    }
                                    int expectedEnd = (int)(topLine.HasValue ? Math.Min(topLine.Value, codeModule.CountOfLines) : cel);
                                    // Each of the three values may differ by up to two. For
                                    // example, current 10,5,10 against expected 11,6,12 passes
                                    // every check, so the caret is left where it is.
                                    if (Math.Abs(csl - expectedLine) <= 2 && Math.Abs(csc - expectedSel) <= 2 && Math.Abs(cel - expectedEnd) <= 2)
                                        needActivateForPosition = false;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        // The pane is activated again only when the module differs from the last
                        // one applied.
                        needActivate = pendingModuleName != moduleName;
                        if (!needActivate)
                        {
                            int totalLines = codeModule.CountOfLines;
                            // If the message has no line, the last applied line is used, or 1 if
                            // none was stored.
                            int targetLine = line.HasValue ? Math.Min(line.Value, totalLines) : pendingCursorLine.GetValueOrDefault(1);
                            int targetCol = 1;
                            if (column.HasValue && column.Value > 0)
                            {
                                string lineContent = codeModule.Lines[targetLine, 1];
                                targetCol = MeasureDisplayWidth(lineContent, column.Value);
                            }
                            int targetEnd = topLine.HasValue ? Math.Min(topLine.Value, totalLines) : pendingTopLine.GetValueOrDefault(1);
                            int lastLine = pendingCursorLine.GetValueOrDefault(1);
                            int lastCol = pendingCursorColumn.GetValueOrDefault(1);
                            int lastEnd = pendingTopLine.GetValueOrDefault(1);
                            if (Math.Abs(lastLine - targetLine) <= 2 && Math.Abs(lastCol - targetCol) <= 2 && Math.Abs(lastEnd - targetEnd) <= 2)
                                needActivateForPosition = false;
                        }
                    }

                    if (needActivate)
                    {
                        vbe.ActiveCodePane = (CodePane)codePane;
                    }
                    // The caret is moved only for a positive line, so a missing or zero line
                    // activates the pane without moving the caret.
                    if ((line != null && line > 0) && needActivateForPosition)
                    {
                        try
                        {
                            int totalLines = codeModule.CountOfLines;
                            int targetLine = Math.Min((int)line, totalLines);
                            int targetCol = 1;
                            int endLine = 1;

                            if (column != null && column > 0)
                            {
                                string lineContent = codeModule.Lines[targetLine, 1];
                                targetCol = MeasureDisplayWidth(lineContent, (int)column);
                            }
                            if (topLine != null && topLine > 0)
                            {
                                endLine = Math.Min((int)topLine, totalLines);
                            }

                            // Start and end are the same, so this places a caret without selecting
                            // any text.
                            codePane.SetSelection(targetLine, targetCol, targetLine, targetCol);
                            codePane.TopLine = endLine;
                        }
                        catch (Exception) { }
                    }

                    // These values are stored even if positioning failed inside its own catch. If
                    // activation throws, the outer catch skips them, so the same message is tried
                    // again next time.
                    pendingModuleName = moduleName;
                    pendingCursorLine = line;
                    pendingCursorColumn = column;
                    pendingTopLine = topLine;
                }
                catch (Exception) { }
            }
            catch (Exception) { return; }
            finally { if (weNeedForeground) ActivateWindowAsync(originalForeground); }
        }
    }
}
