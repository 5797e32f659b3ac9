namespace SELRIZO.Shared
{
    /// <summary>
    /// The evidence attached to one caught VBA error prompt (ErrorPromptModel.ErrorEvidence). No
    /// caller reads or writes a member of it; it is carried as it is.
    /// </summary>
    public sealed class VbaErrorEvidence
    {
    }
}
