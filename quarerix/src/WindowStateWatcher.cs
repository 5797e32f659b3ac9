/*
 * Polls the main window's geometry on a thread-pool timer: the first successful read reapplies the
 * geometry saved for the project key, later reads keep the newest snapshot, and the first failed
 * read after a success saves that snapshot and stops the timer. If no read succeeds before the
 * timeout, it stops without saving.
 */
using System;
using System.Threading;
using quarerix.UserConfig;

/// <summary>
/// 定时抓取 TRAE 主窗口几何的后台计时器，窗口取不到后保存最后一次快照。
/// 起止交给调用者：类里只负责定时抓取和收尾写盘。
/// </summary>
internal sealed class WindowStateWatcher : IDisposable
{
    private readonly string projectKey;
    private readonly int intervalMs;
    private readonly int timeoutMs;

    private System.Threading.Timer timer;
    private int elapsedMs;
    private bool captured;
    private bool restored;
    // 最近一次抓到的几何快照；窗口取不到时写到磁盘的就是它。
    private TraeProjectWindowState lastState;

    internal WindowStateWatcher(string key, int interval = 1000, int timeout = 30000)
    {
        projectKey = key ?? string.Empty;
        // The interval is clamped to at least 200 ms and the timeout to at least one interval;
        // with the defaults, giving up takes 30 ticks of 1000 ms.
        intervalMs = System.Math.Max(200, interval);
        timeoutMs = System.Math.Max(intervalMs, timeout);
    }

    internal void Start()
    {
        // Disposing any earlier timer first means a second Start resets the counters and restarts
        // instead of running two timers.
        Stop();
        elapsedMs = 0;
        captured = false;
        restored = false;
        lastState = null;
        timer = new System.Threading.Timer(OnTimerTick, null, 200, intervalMs);
    }

    internal void Stop()
    {
        var current = timer;
        // The field is cleared before disposing, so a repeated Stop, including the one from
        // Dispose, finds null and does nothing.
        timer = null;
        if (current != null)
        {
            try
            {
                current.Dispose();
            }
            catch
            {
            }
        }
    }

    private void OnTimerTick(object state)
    {
        try
        {
            // The count grows by a full interval each tick even though the first tick fires after
            // 200 ms, so the timeout is measured in ticks rather than exact time.
            elapsedMs += intervalMs;
            TraeProjectWindowState current;
            string error;
            if (WindowInterop.TryGetWindowState(out current, out error) && current != null)
            {
                captured = true;
                lastState = current;
                if (!restored)
                {
                    // 第一次成功抓到窗口：把保存的几何重新应用到窗口上
                    TraeProjectWindowState saved = AppSettings.Instance.GetTraeWindowState(projectKey);
                    if (saved != null)
                    {
                        string applyError;
                        WindowInterop.ApplyWindowState(saved, out applyError);
                    }
                    restored = true;
                }
                return;
            }
            if (captured)
            {
                // 抓到过窗口、之后取不到了：保存最后抓到的快照
                if (lastState != null)
                {
                    AppSettings.Instance.SetTraeWindowState(projectKey, lastState, true);
                }
                Stop();
                return;
            }
            if (elapsedMs >= timeoutMs)
            {
                // 超时还没抓到窗口：停轮询，不回写
                Stop();
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
