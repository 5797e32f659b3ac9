/// <summary>
/// Notice sent to the connected client when a module changes. The JsonProperty names fix the wire
/// format, so renaming a property does not change the JSON, but renaming an attribute value does.
/// </summary>
internal sealed class ModuleNotification {
	private string notificationType;
	private string moduleName;
	private string code;
	private string moduleType;
	private string oldName;
	private string newName;
	private string projectId;
	private global::System.DateTime timestamp;
	/// <summary>
	/// Type starts preset, so a notice built without setting it still carries its message type.
	/// </summary>
	private string type = Strings.dkd(-281362632);
	[global::Newtonsoft.Json.JsonPropertyAttribute("type")]
	public string Type {
		get { return type; }
		set { type = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("notificationType")]
	public string NotificationType {
		get { return notificationType; }
		set { notificationType = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("moduleName")]
	public string ModuleName {
		get { return moduleName; }
		set { moduleName = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("code")]
	public string Code {
		get { return code; }
		set { code = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("moduleType")]
	public string ModuleType {
		get { return moduleType; }
		set { moduleType = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("oldName")]
	public string OldName {
		get { return oldName; }
		set { oldName = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("newName")]
	public string NewName {
		get { return newName; }
		set { newName = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("projectId")]
	public string ProjectId {
		get { return projectId; }
		set { projectId = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("timestamp")]
	public global::System.DateTime Timestamp {
		get { return timestamp; }
		set { timestamp = value; }
	}
}
