using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Vbe.Interop;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

internal sealed partial class DynamicCallSites5
{
    /// <summary>
    /// Adds the prefix and separator to a name, unless the name is blank, the prefix is blank, or
    /// the name already looks qualified. Blank input comes back unchanged, including null.
    /// </summary>
    private static string QualifyName(string prefix, string name)
    {
        bool flag = string.IsNullOrWhiteSpace(name);
        string result;
        if (flag)
        {
            result = name;
        }
        else
        {
            bool flag2 = string.IsNullOrWhiteSpace(prefix);
            if (flag2)
            {
                result = name;
            }
            else
            {
                // The prefix match ignores case, so a name already carrying the prefix in other
                // letter case is not prefixed twice.
                bool flag3 = name.StartsWith(prefix + Strings.dkd(-281341237), StringComparison.OrdinalIgnoreCase);
                if (flag3)
                {
                    result = name;
                }
                else
                {
                    // A name with the separator and at least three dot-separated parts is taken as
                    // fully qualified and left as is. For example, "A.B.C" splits into 3 parts and
                    // is kept, while "B.C" splits into 2 parts and gets the prefix.
                    bool flag4 = name.Contains(Strings.dkd(-281341237)) && name.Split(new char[]
                    {
                        '.'
                    }).Length >= 3;
                    if (flag4)
                    {
                        result = name;
                    }
                    else
                    {
                        result = prefix + Strings.dkd(-281341237) + name;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Passes the value to DebugLogger through a dynamic call and discards every exception. A
    /// logging failure never reaches the caller.
    /// </summary>
    private static void InvokeSilently(object value, VBE vbe = null)
    {
        try
        {
            // The call site is built on first use and cached in a static field. Two threads that
            // race here may each build one, and the last one stored is kept.
            bool flag = DynamicCallSites5.VbeInvokeSiteCache.VbeInvokeSite1 == null;
            if (flag)
            {
                DynamicCallSites5.VbeInvokeSiteCache.VbeInvokeSite1 = CallSite<Action<CallSite, Type, object, string, VBE>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.dkd(-281460627), null, typeof(DynamicCallSites5), new CSharpArgumentInfo[]
                {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.IsStaticType | CSharpArgumentInfoFlags.UseCompileTimeType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                }));
            }
            // The value binds at run time, so the logger overload is picked from the runtime type
            // of the value.
            DynamicCallSites5.VbeInvokeSiteCache.VbeInvokeSite1.Target(DynamicCallSites5.VbeInvokeSiteCache.VbeInvokeSite1, typeof(DebugLogger), value, Strings.dkd(-281460656), vbe);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retries for up to 30 attempts, 100 ms apart, about 3 seconds in all. Each retry covers one
    /// of these cases: the file is missing, it cannot be opened, it holds only whitespace, or the
    /// read throws. The first text that is not whitespace is returned at once.
    /// </summary>
    private static string ReadTextWithRetry(string path)
    {
        bool flag = string.IsNullOrEmpty(path);
        string result;
        if (flag)
        {
            // A null or empty path returns this fixed string at once, with no retry and no wait.
            result = Strings.dkd(-281370782);
        }
        else
        {
            int maxAttempts = 30;
            int delayMs = 100;
            for (int i = 0; i < maxAttempts; i++)
            {
                try
                {
                    bool flag2 = File.Exists(path);
                    if (flag2)
                    {
                        // FileShare.ReadWrite lets the file be read while another process still
                        // holds it open for writing.
                        using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8))
                            {
                                string text = streamReader.ReadToEnd();
                                bool flag3 = !string.IsNullOrWhiteSpace(text);
                                if (flag3)
                                {
                                    return text;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                // Also sleeps after the last failed attempt, before the fallback is returned.
                Thread.Sleep(delayMs);
            }
            // Returned when every attempt fails. The caller cannot tell a read failure from a file
            // that was read.
            result = Strings.dkd(-281460657);
        }
        return result;
    }

    /// <summary>
    /// Holds state for one context. The setters do no checks and no locking, so any thread sync is
    /// left to the caller.
    /// </summary>
    internal sealed class ContextState
    {
        public ContextState()
        {
        }

        public dynamic PrimaryValue
        {
            get
            {
                return this.primaryField;
            }
            set
            {
                this.primaryField = value;
            }
        }

        public object SecondaryValue
        {
            get
            {
                return this.secondaryField;
            }
            set
            {
                this.secondaryField = value;
            }
        }

        public string GetLabel()
        {
            return this.label;
        }

        public void SetLabel(string value)
        {
            this.label = value;
        }

        public IntPtr GetHandle()
        {
            return this.handle;
        }

        public void SetHandle(IntPtr value)
        {
            this.handle = value;
        }

        public int GetProcessId()
        {
            return this.processId;
        }

        public void SetProcessId(int value)
        {
            this.processId = value;
        }

        public string GetDescription()
        {
            return this.description;
        }

        public void SetDescription(string value)
        {
            this.description = value;
        }

        /// <summary>
        /// PrimaryValue is dynamic, so this != comparison binds at run time. That can behave
        /// differently from a reference check if the value's type overloads equality.
        /// </summary>
        public bool HasPrimaryValue()
        {
            return this.PrimaryValue != null;
        }

        private dynamic primaryField;

        private object secondaryField;

        private string label;

        private IntPtr handle;

        private int processId;

        private string description;
    }

    /// <summary>
    /// Polls on its own loop until IsRunning is cleared. IsRunning is a plain field with no
    /// volatile or lock, so the loop may not see a cleared value promptly. PendingItems must be set
    /// before Run starts; a null queue makes every found prompt throw inside the outer catch, and
    /// the prompt is lost.
    /// </summary>
    private sealed class DialogMonitor
    {
        public DialogMonitor()
        {
        }

        internal void Run()
        {
            while (this.IsRunning)
            {
                try
                {
                    try
                    {
                        bool flag = BusyFlags.IsPromptOpen();
                        if (flag)
                        {
                            long ticks = DateTime.Now.Ticks;
                            long lastTicks = Interlocked.Read(ref this.LastCheckTicks);
                            // Throttles the check callback to at most one queued run every two
                            // seconds. Ticks are 100 ns units, so two seconds is 20,000,000 ticks.
                            // DateTime.Now is local time, so a clock or daylight-saving change can
                            // shorten or lengthen one interval.
                            bool flag2 = ticks - lastTicks > TimeSpan.FromSeconds(2.0).Ticks;
                            if (flag2)
                            {
                                // Stamps the time before queueing, so the next pass within two
                                // seconds is skipped even while the queued callback is still
                                // running.
                                Interlocked.Exchange(ref this.LastCheckTicks, ticks);
                                // The delegate is created once and reused by every later queue
                                // call, so each pass does not allocate a new WaitCallback.
                                ThreadPool.QueueUserWorkItem(this.CheckCallback ?? (this.CheckCallback = new WaitCallback(this.HandleCallback)));
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Runs on every pass whether or not the busy check above succeeded or threw,
                    // because that check sits in its own try block.
                    ErrorPromptModel prompt = BusyFlags.ReadAndAnswerPrompt(this.SourceId, false);
                    bool flag3 = prompt != null;
                    if (flag3)
                    {
                        // The prompt is queued before the follow-up work is scheduled, so
                        // HandleFollowUp can find it in PendingItems.
                        this.PendingItems.Enqueue(prompt);
                        // Waits 300 ms between queueing a prompt and re-testing the busy state for
                        // the follow-up.
                        Thread.Sleep(300);
                        try
                        {
                            bool flag4 = BusyFlags.IsPromptOpen();
                            if (flag4)
                            {
                                // Resets the throttle stamp so the two-second check callback does
                                // not also fire right after the follow-up is queued.
                                Interlocked.Exchange(ref this.LastCheckTicks, DateTime.Now.Ticks);
                                ThreadPool.QueueUserWorkItem(this.FollowUpCallback ?? (this.FollowUpCallback = new WaitCallback(this.HandleFollowUp)));
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                // Each idle pass sleeps 200 ms. A pass that finds a prompt sleeps 500 ms in all,
                // counting the 300 ms above.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, invoking the member by name with Target and Vbe. Any
        /// exception thrown here is not caught, so it ends the process as an unhandled thread-pool
        /// exception.
        /// </summary>
        internal void HandleCallback(object state)
        {
            bool flag = DynamicCallSites5.BinderCallSites.InvokeVbeSite1 == null;
            if (flag)
            {
                DynamicCallSites5.BinderCallSites.InvokeVbeSite1 = CallSite<Action<CallSite, Type, object, VBE>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.dkd(-281459002), null, typeof(DynamicCallSites5), new CSharpArgumentInfo[]
                {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.IsStaticType | CSharpArgumentInfoFlags.UseCompileTimeType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                }));
            }
            DynamicCallSites5.BinderCallSites.InvokeVbeSite1.Target(DynamicCallSites5.BinderCallSites.InvokeVbeSite1, typeof(DynamicCallSites5), this.Target, this.Vbe);
        }

        /// <summary>
        /// Uses the same invoke pattern as HandleCallback but calls a different member. It is not
        /// guarded either, so a throw here also goes unhandled.
        /// </summary>
        internal void HandleFollowUp(object state)
        {
            bool flag = DynamicCallSites5.BinderCallSites.InvokeVbeSite2 == null;
            if (flag)
            {
                DynamicCallSites5.BinderCallSites.InvokeVbeSite2 = CallSite<Action<CallSite, Type, object, VBE>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.dkd(-281458995), null, typeof(DynamicCallSites5), new CSharpArgumentInfo[]
                {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.IsStaticType | CSharpArgumentInfoFlags.UseCompileTimeType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                }));
            }
            DynamicCallSites5.BinderCallSites.InvokeVbeSite2.Target(DynamicCallSites5.BinderCallSites.InvokeVbeSite2, typeof(DynamicCallSites5), this.Target, this.Vbe);
        }

        /// <summary>
        /// Read and written only through Interlocked, so 64-bit reads do not tear on 32-bit
        /// processes.
        /// </summary>
        public long LastCheckTicks;

        public object Target;

        public VBE Vbe;

        public uint SourceId;

        public ConcurrentQueue<ErrorPromptModel> PendingItems;

        public bool IsRunning;

        public WaitCallback CheckCallback;

        public WaitCallback FollowUpCallback;
    }

    /// <summary>
    /// Static caches of dynamic call sites. Each field is filled lazily on first use and then
    /// reused.
    /// </summary>
    private static class InvokeSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<Func<CallSite, Type, object, object, object, string, object>> InvokeMemberSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite2;

        public static CallSite<Func<CallSite, object, bool>> TestSite2;

        public static CallSite<Func<CallSite, object, DynamicCallSites5.ContextState>> ConvertToStateSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, int>> GetIntSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;

        public static CallSite<Func<CallSite, Type, object, object, string, string, object>> SetMemberSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite3;

        public static CallSite<Func<CallSite, object, bool>> TestSite3;

        public static CallSite<Func<CallSite, object, DynamicCallSites5.ContextState>> ConvertToStateSite2;

        public static CallSite<Func<CallSite, object, DynamicCallSites5.ContextState>> ConvertToStateSite3;
    }

    private static class ConvertSiteCache
    {
        public static CallSite<Func<CallSite, Type, object, object>> InvokeSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;
    }

    private static class MemberSiteCache
    {
        public static CallSite<Func<CallSite, Type, object, object>> InvokeStaticSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<Func<CallSite, Type, object, string, object>> InvokeMemberSite1;

        public static CallSite<Action<CallSite, List<Tuple<object, string>>, object>> AddListItemSite1;
    }

    private static class CallSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<MapHandler<CallSite, Type, object, string, string, object>> InvokeDelegateSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite2;

        public static CallSite<Func<CallSite, object, bool>> TestSite2;

        public static CallSite<Func<CallSite, Type, object, object, string, string, object>> SetMemberSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite3;

        public static CallSite<Func<CallSite, object, bool>> TestSite3;

        public static CallSite<Func<CallSite, object, DynamicCallSites5.ContextState>> ConvertToStateSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, int>> GetIntSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite4;

        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite4;

        public static CallSite<Func<CallSite, object, bool>> TestSite4;

        public static CallSite<Func<CallSite, Type, object, object, string, string, object>> SetMemberSite2;

        public static CallSite<Func<CallSite, object, DynamicCallSites5.ContextState>> ConvertToStateSite2;
    }

    private static class VbeInvokeSiteCache
    {
        public static CallSite<Action<CallSite, Type, object, string, VBE>> VbeInvokeSite1;
    }

    private static class CountSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, int>> GetIntSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;
    }

    private static class PropertySiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<MapHandler<CallSite, Type, object, string, string, object>> InvokeSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite2;

        public static CallSite<Func<CallSite, object, bool>> TestSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite3;

        public static CallSite<Func<CallSite, object, bool>> TestSite3;

        public static CallSite<MapHandler<CallSite, Type, object, string, string, object>> InvokeSite2;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite4;

        public static CallSite<Func<CallSite, object, bool>> TestSite4;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite4;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite5;

        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableSite1;
    }

    private static class BinderCallSites
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, bool>> TestSite2;

        public static CallSite<Func<CallSite, object, int, object>> GetIndexSite1;

        public static CallSite<Func<CallSite, object, bool, object>> SetFlagSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite4;

        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableSite1;

        public static CallSite<Action<CallSite, object>> InvokeSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite5;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite6;

        public static CallSite<Func<CallSite, object, VBE>> ConvertToVbeSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite7;

        public static CallSite<Action<CallSite, object, string, string>> InvokeMemberSite1;

        public static CallSite<Action<CallSite, object, string, string>> InvokeMemberSite2;

        public static CallSite<Action<CallSite, Type, object, VBE>> InvokeVbeSite1;

        public static CallSite<Action<CallSite, Type, object, VBE>> InvokeVbeSite2;

        public static CallSite<Action<CallSite, Type, object, VBE>> InvokeVbeSite3;

        public static CallSite<Action<CallSite, object, string, object[]>> InvokeMemberSite3;

        public static CallSite<Action<CallSite, object, string>> InvokeMemberSite4;

        public static CallSite<Action<CallSite, object, string, string>> InvokeMemberSite5;

        public static CallSite<Action<CallSite, object, string, string>> InvokeMemberSite6;

        public static CallSite<Action<CallSite, object, string>> InvokeMemberSite7;

        public static CallSite<Action<CallSite, object, string>> InvokeMemberSite8;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite2;

        public static CallSite<Func<CallSite, object, bool, object>> SetFlagSite2;
    }

    private static class ExpressionSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite4;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite5;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite6;

        public static CallSite<Func<CallSite, object, int>> GetIntSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite7;

        public static CallSite<Func<CallSite, object, int>> GetIntSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite8;
    }

    private static class ListSiteCache
    {
        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, int>> GetIntSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;
    }

    private static class BoolSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool, object>> SetFlagSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;

        public static CallSite<Func<CallSite, object, IEnumerable>> EnumerableSite1;
    }

    private static class IndexSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, int>> GetIntSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;

        public static CallSite<Func<CallSite, object, int>> GetIntSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite4;
    }

    private static class AssignSiteCache
    {
        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite1;

        public static CallSite<Func<CallSite, object, bool>> TestSite1;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite1;

        public static CallSite<Func<CallSite, object, int>> GetIntSite1;

        public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite2;

        public static CallSite<Func<CallSite, object, bool>> TestSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite2;

        public static CallSite<Func<CallSite, object, object>> GetMemberSite3;
    }
}
