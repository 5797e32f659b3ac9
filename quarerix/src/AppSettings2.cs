using quarerix.UserConfig;

/// <summary>
/// 同步监听配置（第二套设置模型）：WebSocketBridge、WindowWatcher、ComponentExporter 与 PortConfigWindow 读取。
/// Values that quarerix.UserConfig.AppSettings also holds are copied from it by SettingsService.Load,
/// so the two models never disagree.
/// </summary>
internal sealed class AppSettings2
{
    // 监听地址（AppSettings.RemoteConfigHost，PortConfigWindow 的“配置中心IP”）
    private string host;

    // 同步服务器端口（AppSettings.SyncServerPort）
    private int port;

    // 鼠标滑过激活（AppSettings.EnableMouseHoverActivation）
    private bool hoverActivation;

    // 激活时强制同步（AppSettings.ForceSyncOnVbaActivate）
    private bool syncOnActivate;

    // 离开 VBE 时同步（AppSettings.EnableAutoVbeSync）
    private bool syncOnLeave;

    // 从最小化恢复时也视为进入；AppSettings 中没有对应项
    private bool syncOnRestore;

    // 监控间隔毫秒（AppSettings.VbaMonitorIntervalMs）
    private int monitorIntervalMs;

    internal static AppSettings2 From(AppSettings settings)
    {
        return new AppSettings2
        {
            host = settings.RemoteConfigHost,
            port = settings.SyncServerPort,
            hoverActivation = settings.EnableMouseHoverActivation,
            syncOnActivate = settings.ForceSyncOnVbaActivate,
            syncOnLeave = settings.EnableAutoVbeSync,
            monitorIntervalMs = settings.VbaMonitorIntervalMs
        };
    }

    public string GetHost() => host;

    public int GetPort() => port;

    public bool IsHoverActivationEnabled() => hoverActivation;

    public bool SyncOnActivate() => syncOnActivate;

    public bool SyncOnLeave() => syncOnLeave;

    public bool SyncOnRestore() => syncOnRestore;

    public int GetMonitorIntervalMs() => monitorIntervalMs;
}
