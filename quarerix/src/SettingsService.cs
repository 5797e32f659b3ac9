using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using quarerix;
using quarerix.UserConfig;

/// <summary>
/// Serves the second settings model (AppSettings2) from quarerix.UserConfig.AppSettings: each Load
/// takes a fresh snapshot, and change handlers are raised whenever AppSettings is saved or reloaded.
/// </summary>
internal static class SettingsService
{
    private static readonly object handlersLock = new object();

    private static readonly Dictionary<Action<AppSettings2>, EventHandler<SettingsEventArgs>> handlers = new Dictionary<Action<AppSettings2>, EventHandler<SettingsEventArgs>>();

    public static AppSettings2 Load()
    {
        return AppSettings2.From(AppSettings.Instance);
    }

    /// <summary>
    /// 端口范围 1024-65535（与 PortConfigWindow 的提示一致）
    /// </summary>
    public static bool IsValidPort(int port)
    {
        return port >= 1024 && port <= 65535;
    }

    /// <summary>
    /// A port counts as free when a listener can be opened on it on this machine.
    /// </summary>
    public static bool IsPortFree(int port)
    {
        if (!IsValidPort(port))
        {
            return false;
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            listener.Stop();
        }
    }

    public static void AddChangedHandler(Action<AppSettings2> handler)
    {
        if (handler == null)
        {
            return;
        }
        EventHandler<SettingsEventArgs> relay = (sender, e) => handler(AppSettings2.From(e.GetSettings()));
        lock (handlersLock)
        {
            if (handlers.ContainsKey(handler))
            {
                return;
            }
            handlers[handler] = relay;
        }
        AppSettings.AddSettingsChangedHandler(relay);
    }

    public static void RemoveChangedHandler(Action<AppSettings2> handler)
    {
        EventHandler<SettingsEventArgs> relay;
        lock (handlersLock)
        {
            if (handler == null || !handlers.TryGetValue(handler, out relay))
            {
                return;
            }
            handlers.Remove(handler);
        }
        AppSettings.RemoveSettingsChangedHandler(relay);
    }
}
