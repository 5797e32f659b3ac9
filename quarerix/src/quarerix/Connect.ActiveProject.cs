using System;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Vbe.Interop;
using Logger = LogWriter;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Tries four sources in order and returns the first candidate that TryAcceptProject accepts; returns
        /// null when none passes, leaving message from the last attempt tried.
        /// </summary>
        private object ResolveActiveProject(out string projectInfo, out string message)
        {
            projectInfo = null;
            message = null;
            dynamic c = null;
            try
            {
                // ActiveVBProject can be null or throw when no project is active; a throw skips to
                // the next source instead of failing the whole lookup.
                c = vbe?.ActiveVBProject;
                if (TryAcceptProject(c, "jmy", out projectInfo, out message))
                {
                    return c;
                }
            }
            catch (Exception ex)
            {
                message = "active project error: " + ex.Message;
                Logger.WriteLog("active project exception: " + message);
            }
            try
            {
                // Whatever FindActiveProject writes to projectInfo is replaced by TryAcceptProject just below.
                c = FindActiveProject(out projectInfo);
                if (TryAcceptProject(c, "jmx", out projectInfo, out message))
                {
                    return c;
                }
            }
            catch (Exception ex)
            {
                message = "found project error: " + ex.Message;
                Logger.WriteLog("active project exception: " + message);
            }
            try
            {
                var p = vbe;
                var n = p == null ? null : p.VBProjects;
                int count = 0;
                // A failing Count read is treated as zero, which ends the search here with the
                // empty-list message and skips the last fallback.
                try { count = n == null ? 0 : n.Count; } catch { }
                if (n == null || count <= 0)
                {
                    message = "没有 VBProject（项目列表为空）";
                    return null;
                }
                // VBProjects is 1-based, so the loop runs from 1 to count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    dynamic proj = null;
                    try
                    {
                        // A project that cannot be fetched stays null and is left for TryAcceptProject to
                        // reject, so one bad entry does not stop the loop.
                        proj = n.Item(i);
                    }
                    catch { }
                    if (TryAcceptProject(proj, string.Format("jmw{0}", i), out projectInfo, out message))
                    {
                        return proj;
                    }
                }
            }
            catch (Exception ex)
            {
                message = "list fallback error: " + ex.Message;
                Logger.WriteLog("active project exception: " + message);
            }
            try
            {
                c = ResolveTargetProject();
                if (TryAcceptProject(c, "jov", out projectInfo, out message))
                {
                    return c;
                }
            }
            catch (Exception ex)
            {
                message = "vbe2 fallback error: " + ex.Message;
                Logger.WriteLog("active project exception: " + message);
            }
            return null;
        }
    }
}
