namespace quarerix
{
    /// <summary>Outcome of Connect.DeployAddin: copied, failed, or the target file was in use.</summary>
    internal enum InstallResult2
    {
        Success,
        Failed,
        FileBusy
    }
}
