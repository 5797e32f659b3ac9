using System;

/// <summary>
/// Mutable status record with getter and setter pairs and no validation. Until set, strings are
/// null, the count is 0 and dates are DateTime.MinValue.
/// </summary>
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
}
