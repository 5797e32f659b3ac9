using System.Collections.Generic;

namespace quarerix
{
    /// <summary>
    /// The release feed as read by UpdateDownloader: its releases newest first, with the release
    /// notes by version. The first release is the one offered.
    /// </summary>
    internal sealed class UpdateManifest
    {
        public UpdateManifest(IList<ReleaseInfo> releases, IDictionary<string, string> notes)
        {
            Releases = releases;
            Notes = notes;
        }

        public IList<ReleaseInfo> Releases { get; }

        public IDictionary<string, string> Notes { get; }

        public ReleaseInfo Release => Releases[0];

        public string Version => Release.GetVersion();
    }
}
