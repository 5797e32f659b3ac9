/// <summary>
/// Outcome of a release handler run from FileListForm: Success closes the list, DisabledByUser and
/// Failed show their message and bring the list back.
/// </summary>
internal enum ResultCode
{
    Success,
    DisabledByUser,
    Failed
}
