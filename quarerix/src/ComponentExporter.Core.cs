using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using quarerix;

/// <summary>
/// The bridge's state and its wiring to Connect: the fields every other part uses, the constructor,
/// the handlers Connect sets (each Set* has the Get* the parts call), and starting, suspending and
/// releasing the background loop (RunWorkerLoop).
/// </summary>
internal sealed partial class ComponentExporter
{
	/// <summary>Set while a whole-project export or backup writes the workspace, so the loop keeps
	/// out of it.</summary>
	public static volatile bool BackupInProgress;

	private static ComponentExporter current;

	private readonly object application;

	private string projectPath;

	private string baseDirectory;

	private string backupRoot;

	private bool holdActive;

	private readonly object holdLock = new object();

	private int holdCount;

	private DateTime holdExpiry = DateTime.MinValue;

	private volatile bool disposed;

	private volatile bool isBusy;

	private volatile bool isRunning;

	/// <summary>Set while the host reported itself busy; Connect reads it to hold requests back.</summary>
	public volatile bool isEnabled;

	private bool featureEnabled;

	private volatile bool SyncDisabled;

	private readonly object fileLock = new object();

	private readonly object fileLock2 = new object();

	private readonly object syncLock = new object();

	private readonly object directoryLock = new object();

	private readonly object globalLock = new object();

	private readonly Dictionary<string, DateTime> fileTimestamps = new Dictionary<string, DateTime>();

	private readonly Dictionary<string, DateTime> directoryTimestamps = new Dictionary<string, DateTime>();

	private readonly Dictionary<string, CacheItem> entries = new Dictionary<string, CacheItem>();

	private readonly Dictionary<string, string> contentHashes = new Dictionary<string, string>();

	private readonly Dictionary<string, DateTime> lastSyncTimes = new Dictionary<string, DateTime>();

	private HashSet<string> seenKeys = new HashSet<string>();

	/// <summary>How long a module must stay unchanged before its queued write goes to disk.</summary>
	private readonly TimeSpan cacheLifetime = TimeSpan.FromMilliseconds(2000);

	private int failureCount;

	private DateTime? lastActiveUtc;

	private DateTime? checkStartUtc;

	private DateTime lastProbeTime = DateTime.MinValue;

	private DateTime lastWriteTime = DateTime.MinValue;

	private IntPtr lastForegroundWindow;

	private bool ctrlWasDown;

	private int gcCounter;

	private int connectFailures;

	private int attemptCount;

	private int idleCount;

	private VbaModuleManager moduleManager;

	private dynamic lastError;

	private DateTime lastCheckTime = DateTime.MinValue;

	private string statusMessage;

	private Thread worker;

	private Action<SyncMessage> changeHandler;

	private Func<bool> canStartCheck;

	private Func<bool> isActiveCheck;

	private Func<bool> shouldContinue;

	private Action onStopped;

	private Action startedHandler;

	private Action stoppedHandler;

	private Action<string, string> messageHandler;

	private Action<string, string> errorHandler;

	/// <param name="application">The editor (VBE) whose projects are watched.</param>
	public ComponentExporter(object application)
	{
		this.application = application;
		baseDelay = 1000;
		moduleManager = application == null ? null : new VbaModuleManager(application);
		current = this;
	}

	[DllImport("user32.dll")]
	private static extern short GetAsyncKeyState(int virtualKey);

	[DllImport("user32.dll")]
	private static extern IntPtr GetForegroundWindow();

	public void SetChangeHandler(Action<SyncMessage> handler) => changeHandler = handler;

	private Action<SyncMessage> GetChangeHandler() => changeHandler;

	public void SetCanStartCheck(Func<bool> check) => canStartCheck = check;

	public void SetIsActiveCheck(Func<bool> check) => isActiveCheck = check;

	/// <summary>Messages go out only while the link reports itself active.</summary>
	private bool EvaluateActiveCheck()
	{
		Func<bool> check = isActiveCheck;
		try
		{
			return check != null && check();
		}
		catch (Exception)
		{
			return false;
		}
	}

	public void SetShouldContinue(Func<bool> check) => shouldContinue = check;

	private Func<bool> GetShouldContinue() => shouldContinue;

	public void SetOnStopped(Action handler) => onStopped = handler;

	private Action GetOnStopped() => onStopped;

	public void SetStartedHandler(Action handler) => startedHandler = handler;

	private Action GetStartedHandler() => startedHandler;

	public void SetStoppedHandler(Action handler) => stoppedHandler = handler;

	private Action<string, string> GetMessageHandler() => messageHandler;

	private Action<string, string> GetErrorHandler() => errorHandler;

	/// <summary>The last status or failure text of an export or backup (null after a clean run).</summary>
	private void SetModuleName(string message) => statusMessage = message;

	public string GetModuleName() => statusMessage;

	/// <summary>The link's key for the watched host document (the hash of its path).</summary>
	public string GetProjectKey() => string.IsNullOrEmpty(projectPath) ? null : WebSocketBridge.ComputeHash(projectPath);

	public string GetProjectPath() => projectPath;

	public string GetWorkspacePath() => baseDirectory;

	public string GetResolvedPath()
	{
		try
		{
			return string.IsNullOrEmpty(baseDirectory) ? null : Path.GetFullPath(baseDirectory);
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>Points the bridge at a workspace folder and its host document; the snapshots of the
	/// previous target are dropped.</summary>
	public void SetProjectInfo(string folder, string hostFile)
	{
		baseDirectory = folder;
		backupRoot = folder;
		projectPath = hostFile;
		ClearTarget();
	}

	public void SetTarget(string folder, string hostFile) => SetProjectInfo(folder, hostFile);

	public void ClearTarget()
	{
		lock (syncLock)
		{
			entries.Clear();
			contentHashes.Clear();
			lastSyncTimes.Clear();
			seenKeys = new HashSet<string>();
		}
	}

	/// <summary>A module just written into the editor from its file is not exported back at once.</summary>
	public void NotifyModuleImported(string moduleName) => ForgetModule(moduleName);

	/// <summary>The host closes the watched document: the bridge writes no more files.</summary>
	public static void MarkShutdown()
	{
		ComponentExporter bridge = current;
		if (bridge != null)
		{
			bridge.SyncDisabled = true;
		}
	}

	public bool IsRunning() => isRunning;

	/// <summary>Starts the background loop unless it runs already or Connect's start check refuses.</summary>
	public void StartMonitoring()
	{
		if (disposed || isRunning)
		{
			return;
		}
		try
		{
			if (canStartCheck != null && !canStartCheck())
			{
				return;
			}
		}
		catch (Exception)
		{
			return;
		}
		SyncDisabled = false;
		connectFailures = 0;
		attemptCount = 0;
		isRunning = true;
		worker = new Thread(RunWorkerLoop) { IsBackground = true };
		worker.Start();
		GetStartedHandler()?.Invoke();
	}

	/// <summary>Ends the loop after its current pass; it can be started again.</summary>
	public void Suspend() => isRunning = false;

	public void Stop()
	{
		Suspend();
		stoppedHandler?.Invoke();
	}

	/// <summary>Stops and waits up to the timeout for the loop's thread to end.</summary>
	public void StopAll(int timeoutMilliseconds)
	{
		Stop();
		Thread thread = worker;
		if (thread != null && thread != Thread.CurrentThread)
		{
			thread.Join(timeoutMilliseconds);
		}
	}

	/// <summary>Stops the loop and drops every handler and cached state; the bridge is not used again.</summary>
	public void ReleaseAll()
	{
		StopAll(5000);
		disposed = true;
		ClearTarget();
		changeHandler = null;
		canStartCheck = null;
		isActiveCheck = null;
		shouldContinue = null;
		onStopped = null;
		startedHandler = null;
		stoppedHandler = null;
		if (current == this)
		{
			current = null;
		}
	}

	/// <summary>Whether the bridge keeps out of the editor now: suspended or holding.</summary>
	public bool IsSuspendedOrHolding() => IsSuspended() || IsHoldActive();

	/// <summary>After the loop stopped on its own (editor unreachable), it is tried again once a little later.</summary>
	private void QueueStartWork(string reason)
	{
		LogWriter.LogMessage(reason);
		ThreadPool.QueueUserWorkItem(state =>
		{
			Thread.Sleep(Math.Max(baseDelay, 1000) * 5);
			if (!disposed && !isRunning)
			{
				StartMonitoring();
			}
		});
	}

	/// <summary>The component that raised a module-selection event: a code pane's module, or the sender itself.</summary>
	private object GetComponent(dynamic sender)
	{
		try
		{
			return sender.CodeModule.Parent;
		}
		catch (Exception)
		{
			return sender;
		}
	}

	/// <summary>The editor's selected component when it belongs to this project, else null.</summary>
	private object GetActiveComponent(dynamic project)
	{
		dynamic selected = ((dynamic)application).SelectedVBComponent;
		if (selected == null)
		{
			return null;
		}
		foreach (dynamic component in project.VBComponents)
		{
			if (ReferenceEquals((object)component, (object)selected))
			{
				return component;
			}
		}
		return null;
	}

	private object GetCodeModule(dynamic component) => component.CodeModule;

	private string ReadContent(dynamic codeModule)
	{
		int count = codeModule.CountOfLines;
		return count > 0 ? (string)codeModule.Lines[1, count] : string.Empty;
	}

	/// <summary>Standard, class, form and document modules are watched; other kinds are not.</summary>
	private bool ShouldTrack(dynamic component)
	{
		int type = component.Type;
		return type == 1 || type == 2 || type == 3 || type == 100;
	}

	private static class ResolveCallSites
	{
		public static CallSite<Func<CallSite, Type, object, object>> ResolveInvoker;

		public static CallSite<Func<CallSite, object, bool>> TruthTest;

		public static CallSite<Func<CallSite, Type, object, object>> EmptyCheckInvoker;

		public static CallSite<Func<CallSite, object, string>> TextConverter;

		public static CallSite<Func<CallSite, Type, object, object>> ValueInvoker;
	}

	private static class ProbeCallSites
	{
		public static CallSite<Func<CallSite, object, long>> HandleConverter;

		public static CallSite<Func<CallSite, object, object>> HandleGetter;

		public static CallSite<Func<CallSite, Type, object, object>> SourceInvoker;
	}

	private static class SyncCallSites
	{
		public static CallSite<Func<CallSite, Type, object, VbaModuleManager>> ManagerCreator;
	}
}
