/*
 * Bundles eight read-only values, set once by the constructor and exposed through same-named
 * properties, into one object with value equality, hashing and a formatted ToString. The type
 * arguments are free, so the class checks nothing about what each value holds. Equality needs the
 * same closed generic type, so an instance with other type arguments is never equal.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class HostSessionInfo<T0, T1, T2, T3, T4, T5, T6, T7>
{
	/// <summary>
	/// Fields are hidden from the debugger's view, and the properties below show the same values.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _type;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _hostContextProtocol;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _sessionId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T3 _hostPid;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T4 _hostFilePath;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T5 _projectId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T6 _workspacePath;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T7 _traeOverlayEnabled;

	public T0 type => this._type;

	public T1 hostContextProtocol => this._hostContextProtocol;

	public T2 sessionId => this._sessionId;

	public T3 hostPid => this._hostPid;

	public T4 hostFilePath => this._hostFilePath;

	public T5 projectId => this._projectId;

	public T6 workspacePath => this._workspacePath;

	public T7 traeOverlayEnabled => this._traeOverlayEnabled;

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		HostSessionInfo<T0, T1, T2, T3, T4, T5, T6, T7> other = obj as HostSessionInfo<T0, T1, T2, T3, T4, T5, T6, T7>;
		// Reference identity succeeds at once, and a null or differently typed obj yields false.
		// Otherwise fields are compared in declaration order, stopping at the first mismatch.
		return (object)this == other
			|| (other != null
				&& EqualityComparer<T0>.Default.Equals(_type, other._type)
				&& EqualityComparer<T1>.Default.Equals(_hostContextProtocol, other._hostContextProtocol)
				&& EqualityComparer<T2>.Default.Equals(_sessionId, other._sessionId)
				&& EqualityComparer<T3>.Default.Equals(_hostPid, other._hostPid)
				&& EqualityComparer<T4>.Default.Equals(_hostFilePath, other._hostFilePath)
				&& EqualityComparer<T5>.Default.Equals(_projectId, other._projectId)
				&& EqualityComparer<T6>.Default.Equals(_workspacePath, other._workspacePath)
				&& EqualityComparer<T7>.Default.Equals(_traeOverlayEnabled, other._traeOverlayEnabled));
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Folds the eight field hashes in declaration order: start from a seed, then for each
		// field multiply the running value by a constant and add that field's hash. The default
		// comparers handle null fields, so instances equal by Equals always hash the same.
		return (((((((-1529604245 + EqualityComparer<T0>.Default.GetHashCode(_type)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_hostContextProtocol)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(_sessionId)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(_hostPid)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(_hostFilePath)) * -1521134295 + EqualityComparer<T5>.Default.GetHashCode(_projectId)) * -1521134295 + EqualityComparer<T6>.Default.GetHashCode(_workspacePath)) * -1521134295 + EqualityComparer<T7>.Default.GetHashCode(_traeOverlayEnabled);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		// Fills eight placeholders in field order from the Strings.dkd format string, and a null
		// field prints as empty.
		return string.Format(null, Strings.dkd(-281340283), new object[8]
		{
			_type?.ToString(),
			_hostContextProtocol?.ToString(),
			_sessionId?.ToString(),
			_hostPid?.ToString(),
			_hostFilePath?.ToString(),
			_projectId?.ToString(),
			_workspacePath?.ToString(),
			_traeOverlayEnabled?.ToString()
		});
	}

	/// <summary>
	/// Assigns each argument to its field unchanged. Nothing is validated, and reference arguments
	/// stay shared with the caller.
	/// </summary>
	[DebuggerHidden]
	public HostSessionInfo(T0 type, T1 hostContextProtocol, T2 sessionId, T3 hostPid, T4 hostFilePath, T5 projectId, T6 workspacePath, T7 traeOverlayEnabled)
	{
		_type = type;
		_hostContextProtocol = hostContextProtocol;
		_sessionId = sessionId;
		_hostPid = hostPid;
		_hostFilePath = hostFilePath;
		_projectId = projectId;
		_workspacePath = workspacePath;
		_traeOverlayEnabled = traeOverlayEnabled;
	}
}
