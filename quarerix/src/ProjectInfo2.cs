/*
 * Holds four project strings that Newtonsoft.Json reads and writes under the lower-camel names
 * given in the JsonProperty attributes; it adds only these fields to StatusMessage.
 */
using Newtonsoft.Json;

internal sealed class ProjectInfo2 : StatusMessage
{
    private string projectId;
    private string hostFilePath;
    private string clientType;
    private string workspaceRoot;
    /// <summary>
    /// The parameterless constructor lets the serializer create an instance before filling in the
    /// properties.
    /// </summary>
    public ProjectInfo2() { }
    [Newtonsoft.Json.JsonProperty("projectId")]
    public string ProjectId
    {
        get { return projectId; }
        set { projectId = value; }
    }
    [Newtonsoft.Json.JsonProperty("hostFilePath")]
    public string HostFilePath
    {
        get { return hostFilePath; }
        set { hostFilePath = value; }
    }
    [Newtonsoft.Json.JsonProperty("clientType")]
    public string ClientType
    {
        get { return clientType; }
        set { clientType = value; }
    }
    [Newtonsoft.Json.JsonProperty("workspaceRoot")]
    public string WorkspaceRoot
    {
        get { return workspaceRoot; }
        set { workspaceRoot = value; }
    }
}
