using System;
using System.Threading;

/// <summary>
/// Hands the project that a background lookup finds over to the thread that started it: the lookup
/// thread sets the result once (SetResult, also after a failure, with null), the starter reads it
/// with GetResult after joining that thread, waiting for it if it is not there yet, and then disposes the
/// collector.
/// </summary>
internal sealed class ModuleCollector : IDisposable
{
	private readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);

	private object result;

	public void SetResult(object value)
	{
		result = value;
		ready.Set();
	}

	/// <summary>The result SetResult gave, once it has been given.</summary>
	public object GetResult()
	{
		ready.Wait();
		return result;
	}

	public void Dispose()
	{
		ready.Dispose();
	}
}
