/*
 * Runs the background loop that watches a host application over COM and keeps its project's
 * modules in step, plus the hold, suspend and recent-activity bookkeeping that loop consults. Each
 * pass probes the application on a timed thread and counts failures before reporting a disconnect.
 * It then waits out holds, locates the project on another timed thread and calls sync steps by
 * name through the runtime binder. Holds are a counter and an expiry guarded by holdLock, and two
 * per-key timestamp maps debounce handled and attempted keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using quarerix.UserConfig;

internal sealed partial class ComponentExporter
{
	/// <summary>
	/// Holds nest: each call adds one to holdCount and sets an expiry of DateTime.MaxValue, so the
	/// hold lasts until matching EndHold calls bring the count back to zero.
	/// </summary>
	public void BeginHold()
	{
		lock (holdLock)
		{
			holdCount++;
			holdActive = true;
			holdExpiry = DateTime.MaxValue;
		}
	}

	public void EndHold()
	{
		if (disposed)
		{
			return;
		}
		lock (holdLock)
		{
			// Clamped at zero, so two BeginHold calls followed by three EndHold calls leave the
			// count at 0, not -1.
			holdCount = Math.Max(0, holdCount - 1);
			if (holdCount == 0)
			{
				holdActive = false;
				holdExpiry = DateTime.MinValue;
			}
		}
	}

	/// <summary>
	/// The hold an export or backup takes, with no expiry while it runs. Returns whether a hold was
	/// already on; outerExpiry keeps that hold's expiry for ReturnHold.
	/// </summary>
	private bool TakeHold(out DateTime outerExpiry)
	{
		lock (holdLock)
		{
			bool wasHolding = holdActive;
			// The outer expiry is saved even when no hold is on, but ReturnHold restores it only
			// when wasHolding is true.
			outerExpiry = holdExpiry;
			holdActive = true;
			holdExpiry = DateTime.MaxValue;
			return wasHolding;
		}
	}

	/// <summary>Ends TakeHold's hold, or gives an outer hold its own expiry back.</summary>
	private void ReturnHold(bool wasHolding, DateTime outerExpiry)
	{
		lock (holdLock)
		{
			if (wasHolding)
			{
				holdExpiry = outerExpiry;
			}
			else
			{
				// holdExpiry is left at MaxValue here, which does no harm because IsHoldActive
				// checks holdActive first.
				holdActive = false;
			}
		}
	}

	/// <summary>
	/// Replaces any current expiry without touching holdCount, so during a BeginHold hold this
	/// shortens that hold to the given time.
	/// </summary>
	public void HoldForMilliseconds(int milliseconds)
	{
		lock (holdLock)
		{
			holdActive = true;
			holdExpiry = DateTime.Now.AddMilliseconds(milliseconds);
		}
	}

	public void SetSuspended(bool suspended)
	{
		isBusy = suspended;
	}

	public bool IsSuspended()
	{
		return isBusy;
	}

	public void ForgetModule(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return;
		}
		lock (fileLock)
		{
			// Stamping the key makes WasRecentlyHandled return true for it for the next 30
			// seconds.
			fileTimestamps[key] = DateTime.Now;
		}
		lock (syncLock)
		{
			if (entries.ContainsKey(key))
			{
				entries.Remove(key);
			}
		}
	}

	public bool WasRecentlyHandled(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return false;
		}
		lock (fileLock)
		{
			DateTime value;
			if (fileTimestamps.TryGetValue(key, out value))
			{
				// Entries younger than 30 seconds count as handled; a stale entry is removed by
				// the lookup that finds it, so the map is pruned lazily.
				if ((DateTime.Now - value).TotalSeconds < 30.0)
				{
					return true;
				}
				fileTimestamps.Remove(key);
			}
			return false;
		}
	}

	private void MarkAttempt(string key)
	{
		lock (directoryLock)
		{
			directoryTimestamps[key] = DateTime.Now;
		}
	}

	public bool WasRecentlyAttempted(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return false;
		}
		lock (directoryLock)
		{
			DateTime value;
			if (directoryTimestamps.TryGetValue(key, out value))
			{
				// Same lazy pruning as WasRecentlyHandled, with a 5-second window for keys stamped
				// by MarkAttempt.
				if ((DateTime.Now - value).TotalSeconds < 5.0)
				{
					return true;
				}
				directoryTimestamps.Remove(key);
			}
		}
		return false;
	}

	/// <summary>
	/// Clears the hold at once whatever holdCount says; the count is left as it was, so a later
	/// EndHold still decrements it.
	/// </summary>
	public void ReleaseHold()
	{
		lock (holdLock)
		{
			holdActive = false;
			holdExpiry = DateTime.MinValue;
		}
	}

	private bool IsHoldActive()
	{
		// A disposed exporter always counts as held.
		if (disposed)
		{
			return true;
		}
		lock (holdLock)
		{
			if (!holdActive)
			{
				return false;
			}
			// Expiry is applied here on the next check rather than by a timer; an expired hold is
			// switched off as it is seen.
			if (DateTime.Now >= holdExpiry)
			{
				holdActive = false;
				return false;
			}
			return true;
		}
	}

	private static bool IsTransientComError(COMException exception)
	{
		if (exception == null)
		{
			return false;
		}
		uint errorCode = (uint)exception.ErrorCode;
		// These three codes count as transient: the loop's filtered catches swallow only them and
		// retry on the next pass.
		if (errorCode != 2148189298u && errorCode != 2147549450u)
		{
			return errorCode == 2147549185u;
		}
		return true;
	}

	private static int GetProbeTimeout()
	{
		// Outside WPS the timeout is fixed at 3000 ms. Under WPS the setting is clamped to
		// 1000–15000 ms, so 500 becomes 1000 and 20000 becomes 15000, and 4000 ms is used if
		// reading it throws.
		if (!PlatformInfo.IsWpsHost())
		{
			return 3000;
		}
		try
		{
			return Math.Max(1000, Math.Min(15000, AppSettings.Instance.WpsComProbeTimeoutMs));
		}
		catch
		{
			return 4000;
		}
	}

	private bool TryProbeApp()
	{
		ProbeState state = new ProbeState();
		state.Owner = this;
		if (application == null)
		{
			return false;
		}
		// Atomically moves failureCount from 0 to 1; if it was already nonzero, no probe thread
		// starts and the probe reports failure.
		if (Interlocked.CompareExchange(ref failureCount, 1, 0) != 0)
		{
			return false;
		}
		state.Resolved = false;
		Thread thread = new Thread(state.ResolveWindowHandle);
		thread.IsBackground = true;
		try
		{
			thread.Start();
		}
		catch
		{
			// A thread that failed to start puts failureCount back to 0 before rethrowing, so
			// later probes are not blocked.
			Interlocked.Exchange(ref failureCount, 0);
			throw;
		}
		int num = GetProbeTimeout();
		// On timeout the probe thread is abandoned, not stopped; as a background thread it does
		// not keep the process alive.
		if (!thread.Join(num))
		{
			LogWriter.LogMessage(string.Format("[VBE][离线] WPS COM 探测超时跳过：阈值={0}ms", num));
			return false;
		}
		return state.Resolved;
	}

	private bool IsInStartupGrace()
	{
		// An active instance, or under WPS its own responsive window, records activity and resets
		// the inactivity timer.
		if (ApplicationState.IsInstanceActive() || (PlatformInfo.IsWpsHost() && ApplicationState.IsOwnWindowShownAndResponsive()))
		{
			lastActiveUtc = DateTime.UtcNow;
			checkStartUtc = null;
			return false;
		}
		DateTime utcNow = DateTime.UtcNow;
		// The first inactive check only starts the timer. True comes once inactivity has lasted
		// 2000 ms, so checks at 0 ms and 2500 ms return false, then true.
		if (!checkStartUtc.HasValue)
		{
			checkStartUtc = utcNow;
			return false;
		}
		if ((utcNow - checkStartUtc.Value).TotalMilliseconds < 2000.0)
		{
			return false;
		}
		return true;
	}

	private bool IsWithinRecentActivity()
	{
		if (ApplicationState.IsInstanceActive() || (PlatformInfo.IsWpsHost() && ApplicationState.IsOwnWindowShownAndResponsive()))
		{
			lastActiveUtc = DateTime.UtcNow;
			checkStartUtc = null;
			return true;
		}
		if (lastActiveUtc.HasValue)
		{
			return (DateTime.UtcNow - lastActiveUtc.Value).TotalMilliseconds < 10000.0;
		}
		return false;
	}

	private bool IsProbeCooldownActive()
	{
		return (DateTime.Now - lastProbeTime).TotalMilliseconds < 5000.0;
	}

	private int GetSleepInterval()
	{
		// Within 5 seconds of lastProbeTime the loop polls every 250 ms; otherwise it waits
		// baseDelay.
		if (!IsProbeCooldownActive())
		{
			return baseDelay;
		}
		return 250;
	}

	private void HandleControlKey()
	{
		try
		{
			// Comparing with ctrlWasDown acts only on the press edge, so holding the key down
			// triggers one sync, not one per pass.
			bool flag = (GetAsyncKeyState(17) & 0x8000) != 0;
			if (flag && !ctrlWasDown)
			{
				IntPtr intPtr = IntPtr.Zero;
				try
				{
					dynamic windowHandle = GetMemberByName(GetMemberByName(application, Strings.dkd(-281311430)), Strings.dkd(-281311459));
					intPtr = new IntPtr(windowHandle);
				}
				catch
				{
				}
				// Any failure reading the window handle through the two member lookups leaves it
				// zero and skips the sync.
				if (intPtr != IntPtr.Zero && GetForegroundWindow() == intPtr)
				{
					SyncModules();
				}
			}
			ctrlWasDown = flag;
		}
		catch (Exception)
		{
		}
	}

	private void RunWorkerLoop()
	{
		Dictionary<string, string> pathMap = new Dictionary<string, string>();
		while (isRunning && !disposed)
		{
			int num = GetSleepInterval();
			if (featureEnabled)
			{
				// With featureEnabled the delay is tripled, so 250 becomes 750.
				num = Math.Max(num, num * 3);
			}
			// source is disposed at the end of every pass, including passes left through continue
			// or break.
			using (DynamicSource source = new DynamicSource())
			{
				try
				{
					gcCounter++;
					if (gcCounter >= 30)
					{
						gcCounter = 0;
						GC.Collect(0, GCCollectionMode.Optimized);
					}
					if (!TryProbeApp())
					{
						connectFailures++;
						LogWriter.LogMessage(string.Format("[VBE][离线] 检测到离线 {0}/5，等待确认上报", connectFailures, 5));
						// Five failed probes in a row are needed before reporting a disconnect,
						// and activity within the last 10 seconds cancels the report and resets
						// the count.
						if (connectFailures >= 5)
						{
							if (IsWithinRecentActivity())
							{
								LogWriter.LogMessage("[VBE][离线] 获取在线状态超时，取消上报离线");
								connectFailures = 0;
								Thread.Sleep(num);
								continue;
							}
							LogWriter.LogMessage("[VBE][离线] 离线确认完成，上报离线状态");
							GetChangeHandler()?.Invoke(SyncMessage.BuildDisconnectMessage(GetProjectKey()));
							GetStartedHandler()?.Invoke();
							Suspend();
							break;
						}
						Thread.Sleep(num);
						continue;
					}
					connectFailures = 0;
					if (!featureEnabled)
					{
						HandleControlKey();
					}
					if (IsHoldActive() || ActionGate.IsRunning())
					{
						Thread.Sleep(num);
						continue;
					}
					if (string.IsNullOrEmpty(projectPath))
					{
						Suspend();
						break;
					}
					object project = null;
					bool flag = false;
					try
					{
						ProjectLocator locator = new ProjectLocator();
						locator.Owner = this;
						locator.ModuleManager = moduleManager;
						locator.ProjectPath = projectPath;
						locator.ProjectHandle = application;
						locator.Releaser = new ModuleCollector();
						try
						{
							// The lookup runs on its own background thread bounded by the probe
							// timeout; a timeout sets flag, so the missing project below is
							// reported as the application being unavailable.
							Thread thread = new Thread(locator.FindOrOpenProject) { IsBackground = true };
							thread.Start();
							int numt = GetProbeTimeout();
							if (!thread.Join(numt))
							{
								LogWriter.LogMessage(string.Format("[VBE][离线] WPS COM 探测超时跳过：阈值={0}ms", numt));
								flag = true;
								project = null;
							}
							else
							{
								project = source.Track(locator.Releaser.GetResult());
								if (project != null && !disposed)
								{
									moduleManager = locator.ModuleManager;
								}
							}
						}
						finally
						{
							// The releaser is disposed whether or not the lookup finished in time.
							if (locator.Releaser != null)
							{
								((IDisposable)locator.Releaser).Dispose();
							}
						}
					}
					catch (COMException exception) when (IsTransientComError(exception))
					{
						Thread.Sleep(num);
						continue;
					}
					// A missing project ends the loop after a lookup timeout, after 2000 ms of
					// inactivity (queuing start work), or after 15 consecutive misses. An
					// ActionGate run only delays the count.
					if (project == null)
					{
						if (flag)
						{
							LogWriter.LogMessage("[VBE][离线] WPS COM 探测完成：应用不可用");
							GetChangeHandler()?.Invoke(SyncMessage.BuildDisconnectMessage(GetProjectKey()));
							Suspend();
							QueueStartWork(Strings.dkd(-281383497));
							break;
						}
						if (ActionGate.IsRunning())
						{
							Thread.Sleep(num);
							continue;
						}
						if (IsInStartupGrace())
						{
							attemptCount = 0;
							idleCount = 0;
							GetChangeHandler()?.Invoke(SyncMessage.BuildDisconnectMessage(GetProjectKey()));
							Suspend();
							QueueStartWork(Strings.dkd(-281383578));
							break;
						}
						attemptCount++;
						if (attemptCount < 15)
						{
							Thread.Sleep(num);
							continue;
						}
						attemptCount = 0;
						idleCount = 0;
						GetChangeHandler()?.Invoke(SyncMessage.BuildDisconnectMessage(GetProjectKey()));
						Suspend();
						break;
					}
					attemptCount = 0;
					idleCount = 0;
					checkStartUtc = null;
					if (BusyFlags.IsPromptOpen())
					{
						isEnabled = true;
						if (BusyFlags.PromptOpen)
						{
							BusyFlags.ReadAndAnswerPrompt(0u, false);
						}
						Thread.Sleep(num);
						continue;
					}
					if (isEnabled)
					{
						IsSuspendedOrHolding();
						isEnabled = false;
					}
					InvokeOwnMethod(Strings.dkd(-281383601), project);
					bool value = true;
					try
					{
						// If the setting cannot be read, auto sync stays on.
						value = AppSettings.Instance.EnableAutoVbeSync;
					}
					catch (Exception)
					{
					}
					if (!value)
					{
						Thread.Sleep(num);
						continue;
					}
					try
					{
						if (!SyncDisabled)
						{
							// pathMap is created once per loop run and shared by both steps across
							// passes.
							if (IsProbeCooldownActive())
							{
								InvokeOwnMethod(Strings.dkd(-281383630), project, pathMap);
							}
							else
							{
								InvokeOwnMethod(Strings.dkd(-281383623), project, pathMap);
							}
						}
						InvokeOwnMethod(Strings.dkd(-281383636), project);
					}
					catch (COMException exception) when (IsTransientComError(exception))
					{
					}
				}
				catch (Exception)
				{
				}
				Thread.Sleep(num);
			}
		}
	}

	private void OnFileChanged(object state)
	{
		if (SyncDisabled)
		{
			return;
		}
		if (string.IsNullOrEmpty(projectPath) || !File.Exists(projectPath))
		{
			return;
		}
		DateTime writeTime;
		lock (fileLock2)
		{
			writeTime = File.GetLastWriteTime(projectPath);
		}
		// Only a write time newer than the last one seen triggers the handler, so repeated events
		// for the same save are ignored.
		if (writeTime <= lastWriteTime)
		{
			return;
		}
		lock (fileLock2)
		{
			lastWriteTime = writeTime;
		}
		InvokeOwnMethod(Strings.dkd(-281383661), state);
	}

	private static object GetMemberByName(object target, string memberName)
	{
		// Reads a member by name through the C# runtime binder, as a dynamic member access would.
		CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(ComponentExporter), new[]
		{
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
		}));
		return site.Target(site, target);
	}

	private void InvokeOwnMethod(string methodName, object argument, Dictionary<string, string> pathMap)
	{
		// The object argument is bound by its run-time type, so the overload of the named method
		// is chosen when the call is made.
		CallSite<Action<CallSite, ComponentExporter, object, Dictionary<string, string>>> site = CallSite<Action<CallSite, ComponentExporter, object, Dictionary<string, string>>>.Create(Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName | CSharpBinderFlags.ResultDiscarded, methodName, null, typeof(ComponentExporter), new[]
		{
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
			CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
		}));
		site.Target(site, this, argument, pathMap);
	}
}
