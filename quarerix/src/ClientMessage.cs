/*
 * Carries the fields of a client message as JSON properties named type, action, moduleName,
 * requestId and sourceClientId, on top of the StatusMessage members; each property only reads or
 * writes its backing field.
 */
using Newtonsoft.Json;

internal sealed class ClientMessage : StatusMessage
{
    private string action;
    private string moduleName;
    private string requestId;
    private string sourceClientId;
    /// <summary>
    /// Type starts with a fixed value from Strings.dkd, so a message built without setting Type
    /// still serializes one.
    /// </summary>
    private string type = Strings.dkd(-281363436);

    [JsonProperty("type")]
    public string Type
    {
        get { return this.type; }
        set { this.type = value; }
    }

    [JsonProperty("action")]
    public string Action
    {
        get { return this.action; }
        set { this.action = value; }
    }

    [JsonProperty("moduleName")]
    public string ModuleName
    {
        get { return this.moduleName; }
        set { this.moduleName = value; }
    }

    [JsonProperty("requestId")]
    public string RequestId
    {
        get { return this.requestId; }
        set { this.requestId = value; }
    }

    [JsonProperty("sourceClientId")]
    public string SourceClientId
    {
        get { return this.sourceClientId; }
        set { this.sourceClientId = value; }
    }
}
