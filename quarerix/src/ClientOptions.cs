using System.Collections.Generic;

/// <summary>
/// The outcome of a key check (SessionValidator.Validate, SyncSession.ResolveItem): accepted or
/// not, a message, and the token's claims when it was accepted.
/// </summary>
internal sealed class ClientOptions
{
    private readonly bool enabled;
    private readonly string name;
    private readonly Dictionary<string, object> values;

    internal ClientOptions(bool enabled, string name, Dictionary<string, object> values)
    {
        this.enabled = enabled;
        this.name = name;
        this.values = values;
    }

    internal bool IsEnabled()
    {
        return enabled;
    }

    internal string GetName()
    {
        return name;
    }

    internal Dictionary<string, object> GetValues()
    {
        return values;
    }
}
