using System;
using System.Threading;

namespace quarerix
{
    /// <summary>
    /// Connect's access gate: the watchdog waits (ShouldWait) until a deadline that start-up and
    /// throttling push forward (ExtendDeadline); a thread inside SuspendForThread never waits.
    /// </summary>
    internal sealed class AccessGate
    {
        private readonly ThreadLocal<int> suspended = new ThreadLocal<int>();
        private long deadlineTicks;

        internal void ExtendDeadline(int milliseconds)
        {
            long target = DateTime.UtcNow.AddMilliseconds(milliseconds).Ticks;
            long current;
            while ((current = Interlocked.Read(ref deadlineTicks)) < target)
            {
                if (Interlocked.CompareExchange(ref deadlineTicks, target, current) == current) return;
            }
        }

        internal bool ShouldWait()
        {
            return suspended.Value == 0 && DateTime.UtcNow.Ticks < Interlocked.Read(ref deadlineTicks);
        }

        internal IDisposable SuspendForThread()
        {
            suspended.Value++;
            return new Resume(this);
        }

        private sealed class Resume : IDisposable
        {
            private AccessGate gate;

            internal Resume(AccessGate gate) { this.gate = gate; }

            public void Dispose()
            {
                if (gate == null) return;
                gate.suspended.Value--;
                gate = null;
            }
        }
    }
}
