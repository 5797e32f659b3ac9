namespace quarerix
{
    /// <summary>
    /// Carries a settings object to event handlers. The reference is stored as given and may be
    /// null.
    /// </summary>
    internal sealed class SettingsEventArgs : System.EventArgs
    {
        private readonly quarerix.UserConfig.AppSettings settings;

        public SettingsEventArgs(quarerix.UserConfig.AppSettings settings)
        {
            this.settings = settings;
        }

        public quarerix.UserConfig.AppSettings GetSettings()
        {
            return settings;
        }
    }
}
