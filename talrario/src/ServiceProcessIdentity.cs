using System;
using Newtonsoft.Json.Linq;

namespace talrario
{
    /// <summary>
    /// Identity snapshot of a process: PID, start time (UTC ticks), owner SID, session and full
    /// executable path. The force restart compares these before it stops anything.
    /// </summary>
    internal sealed class ServiceProcessIdentity
    {
        public int Pid { get; set; }
        public int SessionId { get; set; }
        public string OwnerSid { get; set; }
        public string ExecutablePath { get; set; }
        public long StartTimeUtcTicks { get; set; }

        public JObject ToJson()
        {
            return new JObject
            {
                ["pid"] = Pid,
                ["sessionId"] = SessionId,
                ["ownerSid"] = OwnerSid,
                ["executablePath"] = ExecutablePath,
                ["startTimeUtcTicks"] = StartTimeUtcTicks
            };
        }
    }

    /// <summary>A restart step that failed with its own error code.</summary>
    internal sealed class ServiceRestartFailure : Exception
    {
        internal ServiceRestartFailure(string code, string message, Exception inner = null) : base(message, inner)
        {
            Code = code;
        }

        internal string Code { get; }
    }
}
