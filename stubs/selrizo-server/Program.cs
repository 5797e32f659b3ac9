// Stand-in for selrizo-server.exe, the real server that commands the Office applications
// (Excel/WPS, Word, PowerPoint, Access) for selrizo-cli and is not part of this repository.
// It speaks the two protocols the CLI uses: the control named pipe "selrizo-server-control"
// (ServiceCommand.cs) and MCP over HTTP JSON-RPC at http://127.0.0.1:<--mcp-port>/mcp.
// Its tools answer from their arguments and the workspace files they point to; it commands no
// Office application, so a tool that needs one answers a failed result (HOST_UNAVAILABLE).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace selrizo_server
{
    internal static class Program
    {
        private const int DefaultMcpPort = 8766;

        private static int Main(string[] args)
        {
            int port = DefaultMcpPort;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--mcp-port", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length
                    && int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port > 0 && port <= 65535) continue;
                Console.Error.WriteLine("usage: selrizo-server.exe [--mcp-port <1-65535>] (default " + DefaultMcpPort + ")");
                return 64;
            }
            // The pipe name is machine-wide, and a second listener would take it over from the
            // first, so a server that already answers keeps it.
            if (ControlPipe.Answers(300))
            {
                Console.Error.WriteLine("Another selrizo-server already answers on the control pipe " + ControlPipe.Name + ".");
                return 3;
            }
            var state = new ServerState(port);
            var mcp = new McpEndpoint(state, new Tools(state));
            try { mcp.Start(); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MCP port " + port + " cannot be opened: " + ex.Message);
                return 1;
            }
            new ControlPipe(state, mcp).Start();
            ReleaseStandardStreams();
            state.Stopped.WaitOne();
            mcp.Stop();
            return 0;
        }

        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int dup2(int oldFd, int newFd);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>
        /// Started by selrizo-cli under Mono, the server inherits the CLI's standard streams (the
        /// hidden ShellExecute launch on Windows gives it none). Once it serves it points them at
        /// /dev/null, or whoever reads the CLI's output through a pipe would wait for the server to exit.
        /// </summary>
        private static void ReleaseStandardStreams()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            int devNull = open("/dev/null", 2);
            if (devNull < 0) return;
            for (int fd = 0; fd <= 2; fd++) dup2(devNull, fd);
            if (devNull > 2) close(devNull);
        }
    }

    /// <summary>The server's live state: what health reports and what decides whether it is idle.</summary>
    internal sealed class ServerState
    {
        internal ServerState(int mcpPort)
        {
            McpPort = mcpPort;
            using (var self = Process.GetCurrentProcess()) ServerPid = self.Id;
        }

        internal int McpPort { get; }
        internal int ServerPid { get; }
        internal string ServerInstanceId { get; } = Guid.NewGuid().ToString("N");
        internal ManualResetEvent Stopped { get; } = new ManualResetEvent(false);
        internal object Sync { get; } = new object();
        internal Dictionary<string, Operation> Operations { get; } = new Dictionary<string, Operation>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Launches submitted by launch_restart_host, by launchId.</summary>
        internal Dictionary<string, int> Launches { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private int requestsInFlight;

        internal void RequestStarted() { Interlocked.Increment(ref requestsInFlight); }
        internal void RequestEnded() { Interlocked.Decrement(ref requestsInFlight); }

        /// <summary>Idle means no MCP request is being answered and no preview is still open.</summary>
        internal bool IsIdle(out string reason)
        {
            lock (Sync)
            {
                var open = Operations.Values.Where(o => o.IsOpen).Select(o => o.Id).ToList();
                int busy = Volatile.Read(ref requestsInFlight);
                reason = busy > 0 ? busy + " MCP request(s) in progress; restart refused."
                    : open.Count > 0 ? "Preview operation(s) still open: " + string.Join(", ", open) + "; restart refused."
                    : null;
                return reason == null;
            }
        }
    }
}
