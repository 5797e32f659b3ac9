using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace quarerix
{
    /// <summary>
    /// Reads the release feed (a JSON document at the address the settings give, see
    /// AppSettings.UpdateFeedUrl) and downloads the offered package. A package is kept only when
    /// its SHA-256 matches the checksum the feed gives for it; a release without a checksum is
    /// never kept.
    /// Feed: {"releases":[{"version","date","notes","url","sha256","package":{"name","size"}}]};
    /// a relative url is taken from the feed's address.
    /// </summary>
    internal sealed class UpdateDownloader
    {
        private readonly string feedUrl;
        private readonly List<Action<int>> percentListeners = new List<Action<int>>();
        private readonly List<Action<string>> statusListeners = new List<Action<string>>();

        public UpdateDownloader(string feedUrl)
        {
            this.feedUrl = feedUrl;
        }

        public void AddProgressListener(Action<int> listener)
        {
            percentListeners.Add(listener);
        }

        public void AddProgressListener(Action<string> listener)
        {
            statusListeners.Add(listener);
        }

        /// <summary>
        /// Null when no feed address is set or the feed lists no release with a valid version.
        /// Network and format errors are thrown to the caller.
        /// </summary>
        public async Task<UpdateManifest> FetchLatestReleaseAsync()
        {
            if (string.IsNullOrWhiteSpace(feedUrl))
            {
                return null;
            }
            Uri feedUri = new Uri(feedUrl.Trim());
            string json;
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                json = await client.GetStringAsync(feedUri).ConfigureAwait(false);
            }
            List<ReleaseInfo> releases = new List<ReleaseInfo>();
            Dictionary<string, string> notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken item in (JArray)JObject.Parse(json)["releases"] ?? new JArray())
            {
                string version = (string)item["version"];
                if (!System.Version.TryParse(version, out _))
                {
                    continue;
                }
                ReleaseInfo release = new ReleaseInfo();
                release.SetVersion(version);
                string url = (string)item["url"];
                release.SetDownloadUrl(string.IsNullOrWhiteSpace(url) ? null : new Uri(feedUri, url).AbsoluteUri);
                release.SetChecksum((string)item["sha256"]);
                DateTime releasedAt;
                if (DateTime.TryParse((string)item["date"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out releasedAt))
                {
                    release.SetReleasedAt(releasedAt);
                }
                JToken package = item["package"];
                if (package != null && package.Type == JTokenType.Object)
                {
                    release.SetPackage(new Package((string)package["name"], (long?)package["size"] ?? 0));
                }
                notes[version] = (string)item["notes"] ?? string.Empty;
                releases.Add(release);
            }
            if (releases.Count == 0)
            {
                return null;
            }
            return new UpdateManifest(releases.OrderByDescending(r => System.Version.Parse(r.GetVersion())).ToList(), notes);
        }

        /// <summary>
        /// Newest first, at most maxReleases entries: a heading with version and date, then the notes.
        /// </summary>
        public string BuildChangeLog(UpdateManifest manifest, int maxReleases)
        {
            StringBuilder builder = new StringBuilder();
            foreach (ReleaseInfo release in manifest.Releases.Take(maxReleases))
            {
                builder.Append("## ").Append(release.GetVersion());
                if (release.GetReleasedAt() != default(DateTime))
                {
                    builder.Append(" (").Append(release.GetReleasedAt().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(')');
                }
                builder.Append("\r\n");
                string text;
                if (manifest.Notes.TryGetValue(release.GetVersion(), out text) && !string.IsNullOrEmpty(text))
                {
                    builder.Append(text.Replace("\r\n", "\n").Replace("\n", "\r\n")).Append("\r\n");
                }
                builder.Append("\r\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// True when the offered release has an absolute http or https download address.
        /// </summary>
        public static bool TryGetDownloadUri(UpdateManifest manifest, out Uri uri)
        {
            uri = null;
            string url = manifest?.Release?.GetDownloadUrl();
            Uri parsed;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                return false;
            }
            uri = parsed;
            return true;
        }

        /// <summary>
        /// Downloads the offered package into %TEMP%\selrizo-vbe-update, reporting percent and
        /// status to the listeners, then checks its length and SHA-256 against the feed. A file
        /// that fails a check is deleted and the result says why.
        /// </summary>
        public async Task<DownloadResult> DownloadAndInstallAsync(UpdateManifest manifest)
        {
            Uri uri;
            if (!TryGetDownloadUri(manifest, out uri))
            {
                return new DownloadResult(false, null, "下载清单缺少可用的下载地址。");
            }
            ReleaseInfo release = manifest.Release;
            string expected = (release.GetChecksum() ?? string.Empty).Trim();
            if (expected.Length == 0)
            {
                return new DownloadResult(false, null, "下载清单缺少此版本的 SHA-256 校验值，已拒绝下载。");
            }
            string name = Path.GetFileName(release.GetPackage()?.Name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = Path.GetFileName(uri.LocalPath);
            }
            string folder = Path.Combine(Path.GetTempPath(), "selrizo-vbe-update");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);

            ReportStatus("正在下载 " + name + " …");
            string actual;
            long length = 0;
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new DownloadResult(false, null, "下载失败：HTTP " + (int)response.StatusCode);
                }
                long total = response.Content.Headers.ContentLength ?? release.GetPackage()?.Size ?? 0;
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    int lastPercent = -1;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        length += read;
                        int percent = total > 0 ? (int)Math.Min(100, length * 100 / total) : 0;
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            ReportPercent(percent);
                        }
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    actual = string.Concat(sha.Hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                }
            }

            long expectedSize = release.GetPackage()?.Size ?? 0;
            if (expectedSize > 0 && expectedSize != length)
            {
                File.Delete(path);
                return new DownloadResult(false, null, string.Format("下载的文件大小不符（{0} / {1} 字节），已删除。", length, expectedSize));
            }
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                return new DownloadResult(false, null, "下载的文件 SHA-256 校验失败，已删除。");
            }
            ReportPercent(100);
            ReportStatus("下载完成，校验通过。");
            return new DownloadResult(true, path, "版本 " + release.GetVersion() + " 已下载并通过 SHA-256 校验：\r\n" + path);
        }

        public void OpenInstaller(string path)
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }

        private void ReportPercent(int percent)
        {
            foreach (Action<int> listener in percentListeners.ToArray())
            {
                listener(percent);
            }
        }

        private void ReportStatus(string status)
        {
            foreach (Action<string> listener in statusListeners.ToArray())
            {
                listener(status);
            }
        }
    }
}
