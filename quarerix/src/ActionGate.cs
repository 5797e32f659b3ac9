using Microsoft.Vbe.Interop;
using System;

/// <summary>
/// Serializes editor actions: an optional hook hold wraps each action, and a shared lock plus depth
/// counter track nesting.
/// </summary>
internal static class ActionGate
{
	private static ComponentExporter currentHook;

	// Re-entrancy / depth tracking
	private static readonly object syncRoot = new object();

	private static volatile int depth = 0; // nesting depth across our wrapper calls

	public static void SetHook(ComponentExporter hook)
	{
		currentHook = hook;
	}

	public static bool IsRunning()
	{
		return depth > 0;
	}

	/// <summary>
	/// Run an action inside the hook's hold and serialize access across our public API.
	/// </summary>
	public static void Execute(Action action)
	{
		if (action == null)
		{
			throw new ArgumentNullException(Strings.Get(-281459270));
		}
		// Read the hook once so a concurrent SetHook cannot give BeginHold and EndHold different
		// hooks.
		ComponentExporter hook = currentHook;
		bool held = false;
		try
		{
			if (hook != null)
			{
				try
				{
					// A hook that fails to start its hold is ignored and the action still runs;
					// held stays false so EndHold is skipped.
					hook.BeginHold();
					held = true;
				}
				catch (Exception)
				{
				}
			}
			// The hold is taken before the lock and released after it, so the lock is always
			// nested inside the hold. The lock is reentrant on one thread, so nested calls only
			// raise depth.
			lock (syncRoot)
			{
				System.Threading.Interlocked.Increment(ref depth);
				try
				{
					action();
				}
				finally
				{
					System.Threading.Interlocked.Decrement(ref depth);
				}
			}
		}
		finally
		{
			// EndHold runs only when BeginHold succeeded, and its own failure is swallowed so it
			// cannot replace an exception from the action.
			if (held && hook != null)
			{
				try
				{
					hook.EndHold();
				}
				catch (Exception)
				{
				}
			}
		}
	}

	/// <summary>
	/// Run an action inside the hook's hold without acquiring the re-entrancy lock.
	/// </summary>
	public static void ExecuteWithoutLock(Action action)
	{
		if (action == null)
		{
			throw new ArgumentNullException(Strings.Get(-281459295));
		}
		ComponentExporter hook = currentHook;
		bool held = false;
		try
		{
			if (hook != null)
			{
				try
				{
					hook.BeginHold();
					held = true;
				}
				catch (Exception)
				{
				}
			}
			// No lock and no depth change here, so IsRunning does not see actions run through this
			// path.
			action();
		}
		finally
		{
			if (held && hook != null)
			{
				try
				{
					hook.EndHold();
				}
				catch (Exception)
				{
				}
			}
		}
	}

	/// <summary>
	/// Evaluate a function inside the hook's hold without acquiring the re-entrancy lock and return the result.
	/// </summary>
	public static T Evaluate<T>(Func<T> func)
	{
		// Despite its name, this delegates to the unlocked path.
		T result = default(T);
		if (func == null)
		{
			throw new ArgumentNullException(Strings.Get(-281459308));
		}
		ExecuteWithoutLock(delegate
		{
			result = func();
		});
		return result;
	}

	/// <summary>
	/// Evaluate a function inside the hook's hold, serialized across our public API, and return the result.
	/// </summary>
	public static T EvaluateWithoutLock<T>(Func<T> func)
	{
		// Despite its name, this delegates to the locked Execute, so it takes the lock and raises
		// depth.
		T result = default(T);
		if (func == null)
		{
			throw new ArgumentNullException(Strings.Get(-281459301));
		}
		Execute(delegate
		{
			result = func();
		});
		return result;
	}
}
