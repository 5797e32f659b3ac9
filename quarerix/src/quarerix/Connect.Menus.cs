/*
 * Builds and tears down the add-in's menu in the host's command bars, shows a diagnostic message
 * box, and handles menu clicks that copy prepared text to the clipboard. A one-shot WinForms timer
 * calls AttachMenu, which builds the menu and records success in menuAttached, so a failed attempt
 * can be retried later. All user-visible text comes from Strings.Get lookups. Late-bound calls go
 * through InvokeByName and InvokeStaticByName. Most COM and UI failures are caught and logged or
 * ignored, so no menu operation throws out to the host.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Extensibility;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Core;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Appends fixed sections to one StringBuilder and shows the result in a modal message box.
        /// Only the active-project section has its own try, so an error there becomes one line of
        /// the report and the later sections are still written.
        /// </summary>
        private void BuildDiagnosticReport()
        {
            StringBuilder report = new StringBuilder(Strings.Get(-281294215));
            report.AppendLine();
            report.AppendLine();
            AppendDiagnostics(report);
            report.AppendLine(Strings.Get(-281294264));
            report.AppendLine(Strings.Get(-281294297));
            // The same pair of texts is reused at the Bridge running check below.
            report.AppendLine(Strings.Get(-281283144) + (IsServiceReady() ? Strings.Get(-281283200) : Strings.Get(-281283169)));
            report.AppendLine(Strings.Get(-281283211) + GetSyncPortText());
            report.AppendLine();
            report.AppendLine(Strings.Get(-281283234));
            report.AppendLine(Strings.Get(-281283273));
            report.AppendLine(Strings.Get(-281283372) + GetMcpPortText());
            report.AppendLine(Strings.Get(-281283379) + GetMcpPortText() + Strings.Get(-281283456));
            report.AppendLine();
            report.AppendLine(Strings.Get(-281283465));
            // When Bridge is null, the whole bridge section is a single line and neither IsRunning
            // nor GetProjectKey is called.
            if (Bridge != null)
            {
                report.AppendLine(Strings.Get(-281283486) + (Bridge.IsRunning() ? Strings.Get(-281283200) : Strings.Get(-281283169)));
                string projectKey = Bridge.GetProjectKey();
                // A null or empty project key is replaced by a fixed text rather than printed as a
                // blank.
                report.AppendLine(Strings.Get(-281283491) + (string.IsNullOrEmpty(projectKey) ? Strings.Get(-281283532) : projectKey));
            }
            else
            {
                report.AppendLine(Strings.Get(-281283527));
            }
            report.AppendLine();
            report.AppendLine(Strings.Get(-281283556));
            try
            {
                // The error text returned through the out parameter is not used here; a null
                // project only produces the fallback line below.
                object project = FindActiveProject(out string projectError);
                if (project != null)
                {
                    report.AppendLine(string.Format(Strings.Get(-281282571), GetMemberByName(project, Strings.Get(-281345224))));
                    report.AppendLine(string.Format(Strings.Get(-281282602), GetMemberByName(GetMemberByName(project, Strings.Get(-281345203)), Strings.Get(-281345349))));
                    report.AppendLine();
                    report.AppendLine(Strings.Get(-281282613));
                    // The method is resolved on PathResolver at run time by name, and a null
                    // result becomes a placeholder text. A non-string result makes the cast throw,
                    // which the outer catch reports.
                    string resolverPath = (string)(InvokeStaticByName(typeof(PathResolver), Strings.Get(-281282646), project) ?? Strings.Get(-281282671));
                    report.AppendLine(Strings.Get(-281282686));
                    report.AppendLine(Strings.Get(-281282733) + resolverPath);
                    report.AppendLine();
                    // The inner try keeps a failure in the module manager from aborting the rest
                    // of the project section; the exception message becomes the path text instead.
                    string managerPath = string.Empty;
                    try
                    {
                        if (moduleManager != null)
                        {
                            managerPath = (string)(InvokeByName(moduleManager, Strings.Get(-281282746), project) ?? Strings.Get(-281282671));
                        }
                        else
                        {
                            managerPath = Strings.Get(-281282739);
                        }
                    }
                    catch (Exception managerError)
                    {
                        managerPath = Strings.Get(-281282788) + managerError.Message + Strings.Get(-281341390);
                    }
                    report.AppendLine(Strings.Get(-281282803));
                    report.AppendLine(Strings.Get(-281282733) + managerPath);
                    report.AppendLine();
                    // The comparison ignores case, so "C:\Proj\A" and "c:\proj\a" count as a
                    // match. If both lookups returned null, both sides hold the same placeholder
                    // and also compare equal.
                    bool pathsMatch = string.Equals(resolverPath, managerPath, StringComparison.OrdinalIgnoreCase);
                    report.AppendLine(Strings.Get(-281282894) + (pathsMatch ? Strings.Get(-281282918) : Strings.Get(-281282899)));
                    // The named method is bound on this at run time, so it can be a private member
                    // of Connect; its result is unboxed to bool.
                    bool projectCheck = (bool)InvokeByName(this, Strings.Get(-281282931), project);
                    report.AppendLine(Strings.Get(-281282960) + (projectCheck ? Strings.Get(-281282994) : Strings.Get(-281282965)));
                }
                else
                {
                    report.AppendLine(Strings.Get(-281283015));
                }
            }
            catch (Exception error)
            {
                report.AppendLine(Strings.Get(-281283046) + error.Message);
            }
            report.AppendLine();
            report.AppendLine(Strings.Get(-281284107));
            report.AppendLine(Strings.Get(-281284128));
            report.AppendLine(Strings.Get(-281284157));
            report.AppendLine(Strings.Get(-281284196));
            report.AppendLine(Strings.Get(-281284255));
            report.AppendLine();
            report.AppendLine(Strings.Get(-281284298));
            // Integer arithmetic truncates: a sourceLength of 2500 gives 7500 / 1000 = 7.
            report.AppendLine(Strings.Get(-281284317) + (sourceLength * 3 / 1000).ToString() + Strings.Get(-281284380));
            report.AppendLine(Strings.Get(-281284415));
            report.AppendLine(Strings.Get(-281284522));
            MessageBox.Show(report.ToString(), Strings.Get(-281283595), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        /// <summary>
        /// Builds a fresh dynamic call site on every call, with no caching. The target is bound by
        /// its compile-time type T and the argument by its runtime type. Because the binder's
        /// context type is Connect, private members are reachable. A missing or ambiguous method
        /// surfaces as a RuntimeBinderException to the caller.
        /// </summary>
        private static object InvokeByName<T>(T target, string methodName, object argument)
        {
            CallSite<Func<CallSite, T, object, object>> site = CallSite<Func<CallSite, T, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(Connect),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            return site.Target(site, target, argument);
        }
        /// <summary>
        /// The IsStaticType flag makes the binder treat the Type argument as a type name, so the
        /// call resolves to a static method of that type rather than to a member of System.Type.
        /// </summary>
        private static object InvokeStaticByName(Type type, string methodName, object argument)
        {
            CallSite<Func<CallSite, Type, object, object>> site = CallSite<Func<CallSite, Type, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(Connect),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            return site.Target(site, type, argument);
        }
        /// <summary>
        /// Tries three ways in turn: index 1, then lookup by name, then a scan for the first bar of
        /// menu-bar type. Each failure falls through silently, so the result is null if every way
        /// fails or CommandBars itself cannot be read.
        /// </summary>
        private CommandBar FindToolsCommandBar()
        {
            CommandBar cmdBar = null;
            try
            {
                CommandBars commandBars = vbe.CommandBars;
                try
                {
                    cmdBar = commandBars[1];
                }
                catch
                {
                    try
                    {
                        cmdBar = commandBars[Strings.Get(-281283612)];
                    }
                    catch
                    {
                        // Office command bar collections are 1-based, hence the loop runs from 1
                        // to Count inclusive; a bar that throws while being read is skipped.
                        for (int index = 1; index <= commandBars.Count; index++)
                        {
                            try
                            {
                                CommandBar candidate = commandBars[index];
                                if (candidate.Type == MsoBarType.msoBarTypeMenuBar)
                                {
                                    cmdBar = candidate;
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return cmdBar;
        }
        /// <summary>
        /// Calling this again is harmless once menuAttached is set. The flag becomes true only if
        /// BuildMenu left addinMenu non-null, so a failed build is retried on the next call.
        /// </summary>
        private void AttachMenu()
        {
            if (menuAttached || vbe == null) return;
            BuildMenu();
            menuAttached = (addinMenu != null);
        }
        /// <summary>
        /// Any existing timer is stopped first, so at most one runs at a time. The interval is
        /// clamped to at least 1000 ms: a request of 250 runs at 1000, while 5000 is kept.
        /// </summary>
        private void StartRefreshTimer(int interval)
        {
            StopRefreshTimer();
            int effectiveInterval = Math.Max(1000, interval);
            refreshTimer = new System.Windows.Forms.Timer();
            refreshTimer.Interval = effectiveInterval;
            refreshTimer.Tick += OnRefreshTick;
            refreshTimer.Start();
            LogWriter.WriteLog(string.Format(Strings.Get(-281283625), effectiveInterval));
        }
        /// <summary>
        /// The timer stops itself before doing any work, so each StartRefreshTimer yields one
        /// attach attempt. The WinForms timer ticks on the UI thread, and errors are logged rather
        /// than rethrown into the message loop.
        /// </summary>
        private void OnRefreshTick(object sender, EventArgs e)
        {
            StopRefreshTimer();
            try
            {
                Stopwatch stopwatch = LogWriter.StartTimer(Strings.Get(-281283672));
                AttachMenu();
                LogWriter.LogElapsed(Strings.Get(-281283672), stopwatch, null);
            }
            catch (Exception error)
            {
                LogWriter.WriteLog(Strings.Get(-281283711) + error.Message);
            }
        }
        /// <summary>
        /// Stop, unsubscribe and Dispose each have their own try, so a failure in one does not skip
        /// the others. The field is always nulled, so a second call does nothing.
        /// </summary>
        private void StopRefreshTimer()
        {
            try
            {
                if (refreshTimer != null)
                {
                    try
                    {
                        refreshTimer.Stop();
                    }
                    catch { }
                    try
                    {
                        refreshTimer.Tick -= OnRefreshTick;
                    }
                    catch { }
                    try
                    {
                        refreshTimer.Dispose();
                    }
                    catch { }
                    refreshTimer = null;
                }
            }
            catch { }
        }
        /// <summary>
        /// Has the shape of a button click handler but ignores both arguments and only shows a
        /// fixed message.
        /// </summary>
        private void ShowInfoMessage(CommandBarButton button, ref bool cancelDefault)
        {
            MessageBox.Show(Strings.Get(-281283763), Strings.Get(-281307086), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        /// <summary>
        /// Deletes every control whose caption matches one of four texts and logs how many were
        /// removed. If the control count cannot be read, it logs and returns with nothing removed.
        /// </summary>
        private void RemoveOwnControls(CommandBar commandBar)
        {
            if (commandBar == null) return;
            int removed = 0;
            int count;
            try
            {
                count = commandBar.Controls.Count;
            }
            catch (Exception countError)
            {
                LogWriter.WriteLog(Strings.Get(-281280693) + countError.Message);
                return;
            }
            // Walks from the last index down, because deleting a control shifts the indices of
            // those after it and a forward loop would skip entries.
            for (int index = count; index >= 1; index--)
            {
                CommandBarControl control = null;
                try
                {
                    control = commandBar.Controls[index];
                    if (control.Caption == Strings.Get(-281280768) ||
                        control.Caption == Strings.Get(-281280769) ||
                        control.Caption == Strings.Get(-281307086) ||
                        control.Caption == Strings.Get(-281280792))
                    {
                        control.Delete();
                        removed++;
                    }
                }
                catch (Exception controlError)
                {
                    LogWriter.WriteLog(string.Format(Strings.Get(-281280805), index, controlError.Message));
                }
                finally
                {
                    // The COM wrapper for each control is released whether or not it matched or
                    // threw, so the loop does not keep references alive.
                    if (control != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(control);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            LogWriter.WriteLog(string.Format(Strings.Get(-281280884), removed));
        }
        /// <summary>
        /// Deletes the popup and logs the outcome. It does not change addinMenu or menuAttached.
        /// </summary>
        private void RemoveMenu()
        {
            if (addinMenu == null) return;
            try
            {
                addinMenu.Delete();
                LogWriter.WriteLog(Strings.Get(-281280967));
            }
            catch (Exception error)
            {
                LogWriter.WriteLog(Strings.Get(-281282066) + error.Message);
            }
        }
        /// <summary>
        /// Adds a button to the popup with the Temporary argument set to true. The button is stored
        /// in menuButtons before its Click handler is attached. Any failure is swallowed, and the
        /// button then simply does not appear.
        /// </summary>
        private void AddMenuButton(CommandBarPopup popup, string caption, _CommandBarButtonEvents_ClickEventHandler
        clickHandler)
        {
            try
            {
                CommandBarButton button = (CommandBarButton)popup.Controls.Add(MsoControlType.msoControlButton, 1, Type.Missing, Type.Missing, true);
                button.Caption = caption;
                // Holding the button in a list keeps its COM wrapper reachable; Office command bar
                // events stop firing once the wrapper is garbage-collected.
                menuButtons.Add(button);
                button.Click += clickHandler;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Marks the click as handled, then picks the clipboard text from the button caption; an
        /// unknown caption returns without any feedback. If copying fails, a warning box is shown.
        /// Otherwise a toast shows the copied text and caption, tied to hostWindowHandle.
        /// </summary>
        private void OnMenuButtonClick(CommandBarButton button, ref bool cancelDefault)
        {
            cancelDefault = true;
            string text;
            string caption = button.Caption;
            if (caption == Strings.Get(-281283884))
            {
                text = Strings.Get(-281282180);
            }
            else if (caption == Strings.Get(-281283901))
            {
                text = Strings.Get(-281282241);
            }
            else if (caption == Strings.Get(-281283910))
            {
                text = Strings.Get(-281282310);
            }
            else if (caption == Strings.Get(-281283925))
            {
                text = Strings.Get(-281282375);
            }
            else if (caption == Strings.Get(-281283968))
            {
                text = Strings.Get(-281282428);
            }
            else
            {
                return;
            }
            if (!TryCopyToClipboard(text, Strings.Get(-281283845)))
            {
                MessageBox.Show(Strings.Get(-281282461), Strings.Get(-281307086), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ToastForm.ShowToast(Strings.Get(-281282494) + text, Strings.Get(-281282523) + button.Caption, hostWindowHandle);
        }
    }
}
