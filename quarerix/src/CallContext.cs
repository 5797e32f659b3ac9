using System.Collections.Generic;

/// <summary>
/// A UserForm layout as SchemaLoader reads it from XML: the form's name, its own settings (the
/// root element's attributes, keyed by local name) and its top-level controls in document order.
/// DynamicCallSites7 applies it to a live form and ConfigFormatter writes it back as text.
/// </summary>
internal sealed class CallContext
{
	private string name;

	private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

	private List<ConfigNode> controls = new List<ConfigNode>();

	public void SetName(string value)
	{
		name = value;
	}

	/// <summary>The form's name.</summary>
	public string GetName()
	{
		return name;
	}

	public Dictionary<string, string> GetProperties()
	{
		return properties;
	}

	public void SetControls(List<ConfigNode> value)
	{
		controls = value;
	}

	/// <summary>The top-level controls.</summary>
	public List<ConfigNode> GetControls()
	{
		return controls;
	}
}
