/*
 * Holds six mutable fields, each behind a Get/Set method pair, plus short-named overloads that
 * forward to those pairs. The overloads are picked by argument type, so hws and hwr called with a
 * DateTime write different fields.
 */
using System;

internal sealed class StatusResult
{
	private bool _isActive;

	private string _name;

	private DateTime _createdAt;

	private string _label;

	private int _count;

	private DateTime _updatedAt;

	internal bool GetIsActive()
	{
		return this._isActive;
	}

	internal void SetIsActive(bool value)
	{
		this._isActive = value;
	}

	internal string GetName()
	{
		return this._name;
	}

	internal void SetName(string value)
	{
		this._name = value;
	}

	internal DateTime GetCreatedAt()
	{
		return this._createdAt;
	}

	internal void SetCreatedAt(DateTime value)
	{
		this._createdAt = value;
	}

	internal string GetLabel()
	{
		return this._label;
	}

	internal void SetLabel(string value)
	{
		this._label = value;
	}

	internal int GetCount()
	{
		return this._count;
	}

	internal void SetCount(int value)
	{
		this._count = value;
	}

	internal DateTime GetUpdatedAt()
	{
		return this._updatedAt;
	}

	internal void SetUpdatedAt(DateTime value)
	{
		this._updatedAt = value;
	}

	// The short names SyncSession and DeviceCodeDialog call, each one of the pairs above.
	internal void hws(string value)
	{
		this.SetName(value);
	}

	internal void hws(DateTime value)
	{
		this.SetCreatedAt(value);
	}

	internal void hwr(int value)
	{
		this.SetCount(value);
	}

	internal void hwr(bool value)
	{
		this.SetIsActive(value);
	}

	internal void hwr(string value)
	{
		this.SetLabel(value);
	}

	/// <summary>
	/// Unlike hws(DateTime), which sets the creation time, this overload sets the update time.
	/// </summary>
	internal void hwr(DateTime value)
	{
		this.SetUpdatedAt(value);
	}

	/// <summary>
	/// The parameterless hwr reads the active flag. This class has no short getter for the name or
	/// the update time.
	/// </summary>
	internal bool hwr()
	{
		return this.GetIsActive();
	}

	internal int nfa()
	{
		return this.GetCount();
	}

	internal DateTime nfb()
	{
		return this.GetCreatedAt();
	}

	internal string ney()
	{
		return this.GetLabel();
	}
}
