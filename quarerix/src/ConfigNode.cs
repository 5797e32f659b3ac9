using System.Collections.Generic;

/// <summary>
/// One control of a UserForm layout: its control type, its unique name, its settings (every other
/// attribute, keyed by local name, the position and size among them), the pages of a page control
/// and the controls nested in a container such as a frame. mscorlib has an internal type of the
/// same name in System; this global one is the one the add-in's files mean.
/// </summary>
internal sealed class ConfigNode
{
	private string controlType;

	private string name;

	private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

	private readonly List<SyncState> pages = new List<SyncState>();

	private List<ConfigNode> children = new List<ConfigNode>();

	public void SetControlType(string value)
	{
		controlType = value;
	}

	public string GetControlType()
	{
		return controlType;
	}

	public void SetName(string value)
	{
		name = value;
	}

	public string GetName()
	{
		return name;
	}

	public Dictionary<string, string> GetProperties()
	{
		return properties;
	}

	/// <summary>The settings, as GetProperties.</summary>
	public Dictionary<string, string> GetAttributes()
	{
		return properties;
	}

	/// <summary>The pages of a page control, in document order; empty for other controls.</summary>
	public List<SyncState> GetPages()
	{
		return pages;
	}

	/// <summary>The pages, as GetPages.</summary>
	public List<SyncState> GetItems()
	{
		return pages;
	}

	public void SetChildren(List<ConfigNode> value)
	{
		children = value;
	}

	/// <summary>The controls nested directly in this one (a frame's controls).</summary>
	public List<ConfigNode> GetChildren()
	{
		return children;
	}
}
