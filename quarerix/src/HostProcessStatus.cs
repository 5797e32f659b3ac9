/*
 * Holds an immutable pair, alive and hostPid, of caller-chosen types, and gives it value
 * semantics. Two instances with the same type arguments are equal when both fields are equal by
 * their default comparers, and equal instances hash alike.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class HostProcessStatus<T0, T1>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _alive;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _hostPid;

	public T0 alive => this._alive;

	public T1 hostPid => this._hostPid;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		HostProcessStatus<T0, T1> other = obj as HostProcessStatus<T0, T1>;
		return (object)this == other
			|| (other != null
				&& EqualityComparer<T0>.Default.Equals(_alive, other._alive)
				&& EqualityComparer<T1>.Default.Equals(_hostPid, other._hostPid));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Seeds with a constant and multiplies before adding the second field's hash, so field
		// order affects the result.
		return (-492873212 + EqualityComparer<T0>.Default.GetHashCode(_alive)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_hostPid);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		// Null fields are passed as null, which string.Format prints as empty. The format string
		// comes from Strings.dkd.
		return string.Format(null, Strings.dkd(-281340523), new object[2]
		{
			_alive?.ToString(),
			_hostPid?.ToString()
		});
	}

	[DebuggerHidden]
	public HostProcessStatus(T0 alive, T1 hostPid)
	{
		_alive = alive;
		_hostPid = hostPid;
	}
}
