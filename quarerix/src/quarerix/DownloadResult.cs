namespace quarerix
{
    /// <summary>
    /// Outcome of UpdateDownloader.DownloadAndInstallAsync: the verified package's path on
    /// success, and a message for the update window either way.
    /// </summary>
    internal sealed class DownloadResult
    {
        private readonly bool succeeded;
        private readonly string filePath;
        private readonly string message;

        public DownloadResult(bool succeeded, string filePath, string message)
        {
            this.succeeded = succeeded;
            this.filePath = filePath;
            this.message = message;
        }

        public bool Succeeded()
        {
            return succeeded;
        }

        public string GetFilePath()
        {
            return filePath;
        }

        public string GetMessage()
        {
            return message;
        }
    }
}
