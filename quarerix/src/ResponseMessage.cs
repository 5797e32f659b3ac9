/*
 * Carries a response as a StatusMessage subtype whose five properties serialize through
 * Newtonsoft.Json under the lower-case names in each JsonProperty attribute.
 */
using Newtonsoft.Json;

internal sealed class ResponseMessage : StatusMessage
{
	/// <summary>
	/// Starts from the Strings.dkd value, so a new response has a type before any setter runs. The
	/// other fields start null or false.
	/// </summary>
	private string _type = Strings.dkd(-281363403);

	private string _requestId;

	private string _action;

	private bool _success;

	private string _message;

	[JsonProperty("type")]
	public string Type
	{
		get
		{
			return _type;
		}
		set
		{
			_type = value;
		}
	}

	[JsonProperty("requestId")]
	public string RequestId
	{
		get
		{
			return _requestId;
		}
		set
		{
			_requestId = value;
		}
	}

	[JsonProperty("action")]
	public string Action
	{
		get
		{
			return _action;
		}
		set
		{
			_action = value;
		}
	}

	[JsonProperty("success")]
	public bool Success
	{
		get
		{
			return _success;
		}
		set
		{
			_success = value;
		}
	}

	[JsonProperty("message")]
	public string Message
	{
		get
		{
			return _message;
		}
		set
		{
			_message = value;
		}
	}
}
