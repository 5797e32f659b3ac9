using System.Collections.Generic;

/// <summary>
/// One page of a page control in a UserForm layout: its unique name, its own settings and the
/// controls placed on it.
/// </summary>
internal sealed class SyncState
{
	private string title;

	private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

	private List<ConfigNode> entries = new List<ConfigNode>();

	public void SetTitle(string value)
	{
		title = value;
	}

	public string GetTitle()
	{
		return title;
	}

	public Dictionary<string, string> GetSettings()
	{
		return settings;
	}

	public void SetEntries(List<ConfigNode> value)
	{
		entries = value;
	}

	public List<ConfigNode> GetEntries()
	{
		return entries;
	}
}
