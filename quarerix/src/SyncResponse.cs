/*
 * A StatusMessage subtype whose four properties map to the camelCase JSON keys named in their
 * Newtonsoft JsonProperty attributes.
 */
using Newtonsoft.Json;

internal sealed class SyncResponse : StatusMessage
{
	private string projectId;

	private string syncType;

	private string moduleName;

	private bool success;

	public SyncResponse()
	{
	}

	[JsonProperty("projectId")]
	public string ProjectId
	{
		get
		{
			return projectId;
		}
		set
		{
			projectId = value;
		}
	}

	[JsonProperty("syncType")]
	public string SyncType
	{
		get
		{
			return syncType;
		}
		set
		{
			syncType = value;
		}
	}

	[JsonProperty("moduleName")]
	public string ModuleName
	{
		get
		{
			return moduleName;
		}
		set
		{
			moduleName = value;
		}
	}

	/// <summary>
	/// Stays false when the JSON omits the key, since nothing else sets it.
	/// </summary>
	[JsonProperty("success")]
	public bool Success
	{
		get
		{
			return success;
		}
		set
		{
			success = value;
		}
	}
}
