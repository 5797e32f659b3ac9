/*
 * Checks a licence key against a remote server with an HTTP GET, sending the key as the k query
 * parameter, and keeps a local cache file that holds the SHA-256 hash of the key. Every request
 * variant treats a trimmed reply of exactly "GO!" the same way: it deletes the cache file and
 * invokes onReturn where one is given. Any other reply writes the key's hash to the cache.
 * SetCachePath must be called first for caching to happen; with no path set, writes, deletes and
 * lookups do nothing. The int-returning checks fall back to the cached hash when the request
 * fails, so an earlier non-"GO!" result survives an unreachable server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class ActivationService
{
    // 静态复用 HttpClient，避免端口耗尽
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// Full path of the cache file, or null when caching is off. It is static, so every caller
    /// shares one cache and the last SetCachePath call wins.
    /// </summary>
    private static string CacheFile;
    // The licence server's address is the LicenceServerUrl setting; without one it is the address
    // the add-in was built with.
    private const string DefaultServerUrl = "http://203.0.113.10/aip.php";

    internal static string ServerUrl
    {
        get
        {
            // Any failure while reading the setting falls through to the default address instead
            // of propagating.
            try
            {
                string url = quarerix.UserConfig.AppSettings.Instance.LicenceServerUrl;
                if (!string.IsNullOrWhiteSpace(url))
                    return url.Trim();
            }
            catch { }
            return DefaultServerUrl;
        }
    }

    /// <summary>
    /// Derives the cache path by swapping the file's extension for ".cache" in the same folder, so
    /// "C:\data\book.tmlt" gives "C:\data\book.cache". A bare file name resolves against ".", a
    /// name that is empty once its extension is removed (".tmlt") becomes "unknown.cache", and null
    /// or empty input turns caching off.
    /// </summary>
    internal static void SetCachePath(string tmltfilestr)
    {
        if (string.IsNullOrEmpty(tmltfilestr))
        {
            CacheFile = null;
            return;
        }
        var dir = Path.GetDirectoryName(tmltfilestr);
        var name = Path.GetFileNameWithoutExtension(tmltfilestr);
        if (string.IsNullOrEmpty(name))
            name = "unknown";
        var cacheName = name + ".cache";
        CacheFile = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, cacheName);
    }
    /// <summary>
    /// Failures such as a locked file are logged and swallowed, so callers on the "GO!" path still
    /// go on to onReturn even if the file remains.
    /// </summary>
    internal static void DeleteCacheFile()
    {
        try
        {
            if (!string.IsNullOrEmpty(CacheFile) && File.Exists(CacheFile))
                File.Delete(CacheFile);
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("inz failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Produces the lowercase hex SHA-256 of the UTF-8 bytes, which is 64 characters for any
    /// non-empty input; null or empty input gives an empty string. Storing the hash keeps the key
    /// text itself out of the cache file.
    /// </summary>
    private static string HashKey(string s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        using (var sha = SHA256.Create())
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            var hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
    /// <summary>
    /// True only when the cache file exists, is non-empty after trimming and equals the hash of
    /// keyText. An empty keyText hashes to "" and so can never match, and read errors count as a
    /// miss.
    /// </summary>
    private static bool IsCachedKey(string keyText)
    {
        if (string.IsNullOrEmpty(CacheFile) || !File.Exists(CacheFile))
            return false;
        try
        {
            // Trimming lets surrounding whitespace or a trailing newline in the file still compare
            // equal.
            var saved = File.ReadAllText(CacheFile).Trim();
            return saved.Length > 0 && saved == HashKey(keyText);
        }
        catch { return false; }
    }
    /// <summary>
    /// Overwrites the cache with the key's hash, creating the folder first. Nothing is written when
    /// the cache path is null or the key is empty, and IO errors are logged rather than thrown.
    /// </summary>
    private static void WriteCache(string keyText)
    {
        if (string.IsNullOrEmpty(CacheFile) || string.IsNullOrEmpty(keyText))
            return;
        try
        {
            var dir = Path.GetDirectoryName(CacheFile);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(CacheFile, HashKey(keyText), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("idb failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Synchronous check with step-by-step logging that blocks the caller for up to the 10-second
    /// timeout. It returns the trimmed reply, or null on any failure. Unlike RefreshStatus it never
    /// consults the cache on failure, so null means there was no answer, not a verdict.
    /// </summary>
    internal static string FetchRemoteText(string keyText, Action onReturn)
    {
        try
        {
            var url = string.Format("{0}?k={1}", ServerUrl, Uri.EscapeDataString(keyText));
            // The logged URL masks the key; only the request itself uses the full URL with the
            // escaped key.
            VolumeInfo.ndn(string.Format("[req] url='{0}?k=***'", ServerUrl));
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                HttpStatusCode status = 0;
                try
                {
                    // Because .Result blocks, failures from the task arrive wrapped in an
                    // AggregateException, which is caught below. EnsureSuccessStatusCode throws
                    // directly and reaches the outer handler instead.
                    var resp = Http.GetAsync(url, cts.Token).Result;
                    status = resp.StatusCode;
                    VolumeInfo.ndn($"[req] status={(int)status} {status}");
                    resp.EnsureSuccessStatusCode();
                    var text = resp.Content.ReadAsStringAsync().Result;
                    VolumeInfo.ndn($"[req] raw response='{text}'");
                    // Carriage returns are removed and whitespace trimmed, so a reply of "GO!\r\n"
                    // still compares equal to "GO!".
                    text = text.Replace("\r", string.Empty).Trim();
                    VolumeInfo.ndn($"[req] cleaned response='{text}'");
                    if (text == "GO!")
                    {
                        VolumeInfo.ndn("[req] remote returned GO!, delete cache");
                        // The cache is deleted before onReturn runs, so the callback already sees
                        // no cache file.
                        DeleteCacheFile();
                        onReturn?.Invoke();
                    }
                    else
                    {
                        VolumeInfo.ndn($"[req] remote returned non-GO!='{text}', write cache");
                        WriteCache(keyText);
                    }
                    return text;
                }
                catch (AggregateException agg)
                {
                    // Unwraps one level to log the real cause, for example a TaskCanceledException
                    // when the 10-second token fires during GetAsync.
                    var inner = agg.InnerException ?? agg;
                    VolumeInfo.ndn($"[req] AggregateException inner: {inner.Message}");
                    if (inner.InnerException != null) VolumeInfo.ndn($"[req] inner-inner: {inner.InnerException.Message}");
                    VolumeInfo.ndn($"[req] stack: {inner.StackTrace}");
                    return null;
                }
            }
        }
        catch (OperationCanceledException)
        {
            VolumeInfo.ndn("[req] request cancelled/timeout");
            return null;
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn($"[req] exception type: {ex.GetType().FullName}");
            VolumeInfo.ndn($"[req] exception message: {ex.Message}");
            if (ex.InnerException != null)
                VolumeInfo.ndn($"[req] inner-inner: {ex.InnerException.Message}");
            VolumeInfo.ndn($"[req] stack: {ex.StackTrace}");
            return null;
        }
    }
    /// <summary>
    /// Returns 0 for a blank key or a "GO!" reply, and 1 for any other reply. If the request fails
    /// (network error, non-success status or timeout), the cache decides: 1 when the stored hash
    /// matches this key, otherwise 0. This method blocks the calling thread.
    /// </summary>
    internal static int RefreshStatus(string keyText)
    {
        if (string.IsNullOrWhiteSpace(keyText))
            return 0;
        try
        {
            var url = ServerUrl + "?k=" + Uri.EscapeDataString(keyText);
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                var resp = Http.GetAsync(url, cts.Token).Result;
                resp.EnsureSuccessStatusCode();
                var text = resp.Content.ReadAsStringAsync().Result.Replace("\r", string.Empty).Trim();
                if (text == "GO!")
                {
                    DeleteCacheFile();
                    return 0;
                }

                WriteCache(keyText);
                return 1;
            }
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("Bo(sync) failed: " + ex.Message);
            // For example, an earlier reply of "OK" wrote the hash, so a later offline call still
            // returns 1. An earlier "GO!" deleted the file, so the offline call returns 0.
            return IsCachedKey(keyText) ? 1 : 0;
        }
    }
    // 异步：按 k 调用 aip.php，若返回 GO! 则删除本地配置文件并可回调
    internal static async Task<string> FetchAsync(string keyText, Action onReturn)
    {
        try
        {
            // Uses the same reply and cache rules as FetchRemoteText without the per-step logging.
            // An empty key is sent as an empty k value, while a null key makes
            // Uri.EscapeDataString throw, which ends as a logged failure returning null.
            var url = ServerUrl + "?k=" + Uri.EscapeDataString(keyText);
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                // Awaiting unwraps exceptions, so the single catch sees the real
                // HttpRequestException or TaskCanceledException.
                var resp = await Http.GetAsync(url, cts.Token);
                resp.EnsureSuccessStatusCode();
                var text = await resp.Content.ReadAsStringAsync();
                text = text.Replace("\r", string.Empty).Trim();
                if (text == "GO!")
                {
                    DeleteCacheFile();
                    onReturn?.Invoke();
                }
                else
                {
                    WriteCache(keyText);
                }
                return text;
            }
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("Bo failed: " + ex.Message);
            return null;
        }
    }

    // Async/await 风格，返回 Task
    internal static async Task<int> IsActivatedAsync(string keyText)
    {
        // Async counterpart of RefreshStatus with the same 0/1 rules and the same cache fallback;
        // a blank key returns 0 without any request.
        if (string.IsNullOrWhiteSpace(keyText)) return 0;
        try
        {
            var url = ServerUrl + "?k=" + Uri.EscapeDataString(keyText);
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                var resp = await Http.GetAsync(url, cts.Token);
                resp.EnsureSuccessStatusCode();
                var text = (await resp.Content.ReadAsStringAsync()).Replace("\r", string.Empty).Trim();
                if (text == "GO!")
                {
                    DeleteCacheFile();
                    return 0;
                } else
                {
                    WriteCache(keyText);
                    return 1;
                }
            }
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("Bo(async) failed: " + ex.Message);
            return IsCachedKey(keyText) ? 1 : 0;
        }
    }

    // 启动后台线程，后台线程执行网络请求
    internal static Thread StartBackgroundFetch(string keyText, Action onReturn, Action<string> onUpdate)
    {
        // Runs the request on a dedicated thread, which blocks that thread rather than the caller.
        // The outcome is seen only through onReturn and the cache file, and failures are logged
        // and dropped.
        var t = new Thread(() =>
        {
            try
            {
                var url = ServerUrl + "?k=" + Uri.EscapeDataString(keyText);
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    var resp = Http.GetAsync(url, cts.Token).Result;
                    resp.EnsureSuccessStatusCode();
                    var text = resp.Content.ReadAsStringAsync().Result.Replace("\r", string.Empty).Trim();

                    if (text == "GO!")
                    {
                        DeleteCacheFile();
                        // onReturn runs on this worker thread, not the caller's, so UI code inside
                        // it has to marshal back itself.
                        onReturn?.Invoke();
                    }
                    else
                    {
                        WriteCache(keyText);
                    }
                }
            }
            catch (Exception ex)
            {
                VolumeInfo.ndn("Bo thread failed: " + ex.Message);
            }
        });
        // A background thread doesn't keep the process alive, so a pending request never delays
        // exit; the caller can Join the returned thread to wait for it.
        t.IsBackground = true;
        t.Name = nameof(ActivationService);
        VolumeInfo.ndn($"[thread] 启动后台线程: {t.Name}");
        t.Start();
        VolumeInfo.ndn($"[thread] 返回线程ID: {t.ManagedThreadId}");
        return t;
    }

    // 非阻塞方法：用 Task.Run 启动异步请求，结果通过 onUpdate 回调
    internal static void RunFetchTask(string keyText, Action onReturn, Action<string> onUpdate)
    {
        // onUpdate receives the reply text, or null on failure, on a thread-pool thread. The task
        // is discarded, so an exception thrown by onUpdate goes unobserved.
        _ = Task.Run(async () =>
        {
            var text = await FetchAsync(keyText, onReturn);
            onUpdate?.Invoke(text);
        });
    }

    // 异步运行 aip 请求，结果通过 onUpdate 回调（可同步 UI）
    internal static void FetchOnControlThread(string keyText, Action onReturn, System.Windows.Forms.Control ui, Action<string> onUpdate)
    {
        // 启动并忽略返回值以避免编译警告
        _ = Task.Run(async () =>
        {
            // onReturn still runs on the pool thread inside FetchAsync; only onUpdate is
            // marshalled to the UI thread.
            var result = await FetchAsync(keyText, onReturn);
            // 回调回 UI 线程
            if (onUpdate != null && ui != null && !ui.IsDisposed)
            {
                ui.Invoke((Action)(() => onUpdate(result)));
            }
        });
    }
}
