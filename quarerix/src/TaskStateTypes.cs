/*
 * Declares three sealed int-valued AwaitableBase types that share the same interface set and
 * differ in which fields they hold. Each constructor stores the starting state and the managed id
 * of the creating thread.
 */
using System.Diagnostics;
using System.Threading;

internal static class TaskStateTypes
{
	internal sealed class IntTaskStateA : AwaitableBase<int>, IStateProvider, IAwaiter<int>, IRefreshable, IStateHolder
	{
		private int state;

		private int current;

		private int initialThreadId;

		private int counter;

		/// <summary>
		/// DebuggerHidden keeps the debugger from stepping into this constructor; the other fields
		/// start at zero or null.
		/// </summary>
		[DebuggerHidden]
		public IntTaskStateA(int initialState)
		{
			state = initialState;
			initialThreadId = Thread.CurrentThread.ManagedThreadId;
		}
	}

	internal sealed class IntTaskStateB : AwaitableBase<int>, IStateProvider, IAwaiter<int>, IRefreshable, IStateHolder
	{
		private int state;

		private int current;

		private int initialThreadId;

		private int counter;

		public int step;

		private int index;

		private IAwaiter<int> awaiter;

		[DebuggerHidden]
		public IntTaskStateB(int initialState)
		{
			state = initialState;
			initialThreadId = Thread.CurrentThread.ManagedThreadId;
		}
	}

	internal sealed class IntTaskStateC : AwaitableBase<int>, IStateProvider, IAwaiter<int>, IRefreshable, IStateHolder
	{
		private int state;

		private int current;

		private int initialThreadId;

		private int counter;

		public int step;

		private int index;

		private int limit;

		private IAwaiter<int> awaiter;

		private int result;

		[DebuggerHidden]
		public IntTaskStateC(int initialState)
		{
			state = initialState;
			initialThreadId = Thread.CurrentThread.ManagedThreadId;
		}
	}
}
