using System.Collections.Generic;

/// <summary>
/// The answer of SyncSession.ConsumeQuota/CheckQuota: allowed or not, the kind of allowance
/// (licence or trial), a message, and the remaining uses and days.
/// </summary>
internal sealed class ConsumeResult
{
    internal readonly bool Allowed;
    internal readonly string Kind;
    internal readonly string Message;
    internal readonly Dictionary<string, object> Data;

    internal ConsumeResult(bool allowed, string kind, string message, Dictionary<string, object> data)
    {
        Allowed = allowed;
        Kind = kind;
        Message = message;
        Data = data;
    }
}
