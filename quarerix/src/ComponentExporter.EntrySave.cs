/*
 * Writes one entry's text content to disk and records that it was saved. SaveEntry gets the
 * entry's key, path and content through late-bound calls, with each member name supplied by
 * Strings.dkd. It makes sure the target directory exists, writes the file, and stores a content
 * hash and a time under the key in two dictionaries shared under syncLock. The small helpers below
 * build a dynamic call site on every call: one reads an instance member, and the others invoke
 * this exporter's own methods or a type's static methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComponentExporter
{
    private void SaveEntry(object entry)
    {
        // The key is read first because it is passed to the kind-100 step and indexes both the
        // hash and time dictionaries.
        dynamic key = ReadMember(entry, Strings.dkd(-281345224));
        dynamic path = CallOwn(Strings.dkd(-281383750), entry);
        // When this string check on the path returns true, the method returns with no file
        // written, no messages sent and no state recorded.
        if (CallStatic(typeof(string), Strings.dkd(-281409775), path))
        {
            return;
        }
        dynamic directory = CallStatic(typeof(Path), Strings.dkd(-281383775), path);
        // The directory-creating call runs only when the string check on the directory is false
        // and the Directory query also returns false.
        if (!CallStatic(typeof(string), Strings.dkd(-281409775), directory) && !CallStatic(typeof(Directory), Strings.dkd(-281383784), directory))
        {
            CallStaticDiscarded(typeof(Directory), Strings.dkd(-281409779), directory);
        }
        int kind = (int)ReadMember(entry, Strings.dkd(-281345310));
        string content = CallOwn(Strings.dkd(-281383795), entry);
        // A null content returns here, after the directory may already have been created.
        if (content == null)
        {
            return;
        }
        string projectKey = this.GetProjectKey();
        // isBusy is read once, before the try block. windowOpened records whether the start
        // message went out, so the end message is sent only in that case.
        bool notBusy = !this.isBusy;
        bool windowOpened = false;
        try
        {
            if (notBusy && this.EvaluateActiveCheck() && !string.IsNullOrEmpty(projectKey))
            {
                this.GetChangeHandler()?.Invoke(SyncMessage.CreateSyncStartMessage(projectKey));
                windowOpened = true;
            }
            // Only kind 100 runs this two-argument call with the key and path before the write.
            // Any exception from it is ignored, so the write still happens.
            if (kind == 100)
            {
                try
                {
                    CallOwn(Strings.dkd(-281383824), key, path);
                }
                catch (Exception)
                {
                }
            }
            // UTF8Encoding(false) writes no byte order mark, and WriteAllText replaces any
            // existing file.
            File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.SetLastWriteTime(path, DateTime.Now);
            try
            {
                CallOwn(Strings.dkd(-281383842), entry, path);
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // Because this is in a finally block, the end message is sent even when the write
            // throws, using the same projectKey as the start message.
            if (windowOpened)
            {
                this.GetChangeHandler()?.Invoke(SyncMessage.CreateSyncEndMessage(projectKey));
            }
        }
        // If the write threw, the exception leaves the method before this line, so the stored hash
        // and time keep their old values.
        string hash = this.HashToBase64(content);

        // Both dictionaries are updated under one lock, so a reader that also takes syncLock sees
        // the hash and time for a key change together.
        lock (syncLock)
        {
            contentHashes[key] = hash;
            lastSyncTimes[key] = DateTime.Now;
        }
        List<string> files = new List<string>();
        // The path passes through a one-argument method of this exporter, and NotifySync gets a
        // one-item list with null as its second argument.
        files.Add(CallOwn(Strings.dkd(-281383867), path));
        this.NotifySync(files, null);
    }

    /// <summary>
    /// Binds a member read by name on the target's runtime type, using ComponentExporter as the
    /// context that decides which members are accessible.
    /// </summary>
    private static dynamic ReadMember(object target, string name)
    {
        CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
            Binder.GetMember(CSharpBinderFlags.None, name, typeof(ComponentExporter),
                new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        return site.Target(site, target);
    }

    /// <summary>
    /// InvokeSimpleName binds the name as an unqualified call on this instance, so private methods
    /// of this class can be resolved.
    /// </summary>
    private dynamic CallOwn(string name, object argument)
    {
        CallSite<Func<CallSite, ComponentExporter, object, object>> site = CallSite<Func<CallSite, ComponentExporter, object, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName, name, null, typeof(ComponentExporter),
                new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
        return site.Target(site, this, argument);
    }

    private void CallOwn(string name, object first, object second)
    {
        CallSite<Action<CallSite, ComponentExporter, object, object>> site = CallSite<Action<CallSite, ComponentExporter, object, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName | CSharpBinderFlags.ResultDiscarded, name, null, typeof(ComponentExporter),
                new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
        site.Target(site, this, first, second);
    }

    /// <summary>
    /// IsStaticType makes the Type argument act as the static receiver, so the named static method
    /// of that type is called rather than a method on the Type object.
    /// </summary>
    private static dynamic CallStatic(Type type, string name, object argument)
    {
        CallSite<Func<CallSite, Type, object, object>> site = CallSite<Func<CallSite, Type, object, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ComponentExporter),
                new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
        return site.Target(site, type, argument);
    }

    private static void CallStaticDiscarded(Type type, string name, object argument)
    {
        CallSite<Action<CallSite, Type, object>> site = CallSite<Action<CallSite, Type, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, name, null, typeof(ComponentExporter),
                new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                }));
        site.Target(site, type, argument);
    }
}
