using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Office.Core;
using Microsoft.Vbe.Interop;

namespace quarerix
{
    // Connect's state: the fields its other pieces use, typed as those uses imply.
    public partial class Connect
    {
        private static Connect instance;
        private VBE vbe;
        private AddIn addIn;

        // Services started by StartServices/InitializeModules/EnsureStarted and released on teardown.
        private global::ComponentExporter Bridge;
        private WebSocketBridge HostConnection;
        private BridgeClient Host;
        private WindowWatcher Monitor;
        private WindowStateWatcher guard;
        private VbaModuleManager moduleManager;
        private readonly StabilityDetector processTracker = new StabilityDetector();
        private Workspace reporter;
        private readonly AccessGate accessGate = new AccessGate();

        // Menu.
        private CommandBarButton toggleButton;
        private CommandBarButton MainPinButton;
        private CommandBarButton OverlayPinButton;
        private CommandBarPopup addinMenu;
        private readonly List<CommandBarButton> menuButtons = new List<CommandBarButton>();
        private bool menuAttached;
        private System.Windows.Forms.Timer refreshTimer;

        // Timers: heartbeat (MonitorHostState) and watchdog (RunGuardedOperation), periods in ms.
        private System.Threading.Timer heartbeatTimer;
        private System.Threading.Timer guardTimer;
        private int sourceLength = 10000;
        private int probeIntervalMs = 5000;
        private CancellationTokenSource cancelSource;

        private readonly object messageLock = new object();
        private readonly object failureLock = new object();
        private readonly object timestampLock = new object();
        private readonly object syncLock = new object();
        private readonly object comLock = new object();

        private readonly List<SyncMessage> pendingItems = new List<SyncMessage>();
        private readonly Dictionary<string, long> fileTimestamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private int failureCount;
        private DateTime lastRetryTime = DateTime.MinValue;
        private readonly TimeSpan failureWindow = TimeSpan.FromSeconds(30);

        // MODULE_SELECT stashed while the VBE is in the background.
        private SyncMessage pendingRequest;
        private bool hasPendingRequest;
        private string pendingModuleName;
        private int? pendingCursorLine;
        private int? pendingCursorColumn;
        private int? pendingTopLine;

        private bool IsProjectPinned;
        private bool IsMainWindowPinned;
        private IntPtr MainWindowHandle;
        private IntPtr hostWindowHandle;
        private string ActiveProjectKey;
        private readonly Dictionary<string, int> ProcessIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private DateTime lastRefreshUtc;

        // The connected project (VBProject), its id or hash, and its name/path.
        private object SavedResult;
        private string HostProjectPath;
        private string projectPath;

        private bool isInitialized;
        private bool hasInitError;
        private string initErrorMessage;
        private bool guardArmed;
        private bool isPolling;
        private static bool isShuttingDown;

        // Watchdog counters.
        private int guardFailures;
        private int callCount;
        private int errorCount;
        private int lastHealthScore;
        private DateTime? convertStartedAt;
        private DateTime? lastCompletedAt;
        private DateTime? lastFailureUtc;

        private int invocationBusy;
        private int exportInProgress;
        private int exportHandlingFlag;
        private int loadInProgress;
        private static int taskScheduled;

        private readonly AsyncLocal<string> asyncContext = new AsyncLocal<string>();

        private sealed partial class ModuleImportJob
        {
            internal IEnumerable<string> FileNames;
            internal string FolderPath;
            internal object Component;
            internal IntPtr Handle;
            internal ImportRequest Host;
        }

        // Who asked for a ModuleImportJob (Owner) and where its outcome goes (Target).
        private sealed class ImportRequest
        {
            internal Connect Owner;
            internal ImportOutcome Target = new ImportOutcome();
        }

        private sealed class ImportOutcome
        {
            private readonly List<string> importedNames = new List<string>();
            internal bool Succeeded;
            internal string Message;

            internal List<string> GetImportedNames()
            {
                return importedNames;
            }

            internal void SetResult(bool succeeded)
            {
                Succeeded = succeeded;
            }

            internal void SetResult(string message)
            {
                Message = message;
            }
        }
    }
}
