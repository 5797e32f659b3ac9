/// <summary>
/// Immutable two-value holder whose components are fixed at construction and exposed through the
/// paused and error properties. Equality, hashing and text form are all built from both components.
/// Two pairs are equal when they are the same object, or when the other is a non-null Pair with
/// identical type arguments and each component matches under its type's default equality comparer.
/// The hash mixes both component hashes, so equal pairs hash alike.
/// </summary>
internal sealed class Pair<T0, T1>
{
	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 pausedValue;

	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 errorValue;

	[global::System.Diagnostics.DebuggerHidden]
	public Pair(T0 paused, T1 error)
	{
		pausedValue = paused;
		errorValue = error;
	}

	public T0 paused
	{
		get
		{
			return pausedValue;
		}
	}

	public T1 error
	{
		get
		{
			return errorValue;
		}
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		Pair<T0, T1> other = obj as Pair<T0, T1>;
		return (object)this == (object)other || ((other != null && global::System.Collections.Generic.EqualityComparer<T0>.Default.Equals(pausedValue, other.pausedValue)) && global::System.Collections.Generic.EqualityComparer<T1>.Default.Equals(errorValue, other.errorValue));
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		return (-2102352890 + global::System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(pausedValue)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(errorValue);
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		string format = Strings.dkd(-281340596);
		object[] args = new object[2];
		T0 first = pausedValue;
		// A null component is passed as a null argument, which String.Format renders as empty
		// text.
		args[0] = (first != null) ? first.ToString() : null;
		T1 second = errorValue;
		args[1] = (second != null) ? second.ToString() : null;
		return global::System.String.Format((global::System.IFormatProvider)null, format, args);
	}
}
