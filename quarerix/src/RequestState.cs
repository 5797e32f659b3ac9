using System.Collections.Generic;

/// <summary>
/// The outcome of PemSignatureVerifier.VerifyToken: verified or not, the token's inner claims
/// when verified, and a message.
/// </summary>
internal sealed class RequestState
{
    private readonly bool enabled;
    private readonly Dictionary<string, object> values;
    private readonly string label;

    internal RequestState(bool enabled, Dictionary<string, object> values, string label)
    {
        this.enabled = enabled;
        this.values = values;
        this.label = label;
    }

    internal bool GetEnabled()
    {
        return enabled;
    }

    internal string GetLabel()
    {
        return label;
    }

    internal Dictionary<string, object> GetValues()
    {
        return values;
    }
}
