/*
 * Defines the operations a forced service restart uses to resolve, find, verify, stop and start
 * the service process. IRestartServiceProcess is one opened process handle that can be checked,
 * killed and awaited.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace talrario
{
    internal interface IForceServiceRuntime : IDisposable
    {
        string OwnerSid { get; }
        int SessionId { get; }
        long ElapsedMilliseconds { get; }
        string LaunchMode { get; }
        string ResolveAndValidateExecutable(string requestedPath);
        /// <summary>
        /// The implementation holds the lock from the call until the returned object is disposed,
        /// and throws if the wait times out.
        /// </summary>
        IDisposable AcquireLifecycleLock(int timeoutMs);
        JObject QueryHealth(int timeoutMs, out Exception error);
        IList<ServiceProcessIdentity> FindServiceProcesses();
        IList<ServiceProcessIdentity> FindSpreadsheetProcesses();
        bool HasVisibleHostWindow(int pid);
        ServiceProcessIdentity InspectProcess(int pid);
        /// <summary>
        /// The implementation returns null when the process is gone and throws when its identity no
        /// longer matches; a returned handle belongs to the caller.
        /// </summary>
        IRestartServiceProcess OpenVerifiedProcess(ServiceProcessIdentity identity);
        void Start(string executablePath, int port);
        int? StartedProcessExitCode();
        void Delay(int milliseconds);
    }

    internal interface IRestartServiceProcess : IDisposable
    {
        bool HasExited { get; }
        void Kill();
        bool WaitForExit(int timeoutMs);
    }
}
