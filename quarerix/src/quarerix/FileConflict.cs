namespace quarerix
{
    /// <summary>
    /// 冲突文件项（CONFLICT_DETECT 的 conflictedFiles 字段）。
    /// No code in the add-in fills one: WebSocketBridge.SendSyncItems only passes the list on.
    /// </summary>
    internal sealed class FileConflict
    {
    }
}
