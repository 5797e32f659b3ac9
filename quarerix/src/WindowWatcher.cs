/*
 * Polls the foreground window and the window under the cursor every 200 ms on a thread-pool timer,
 * compares each with the main window handle read from the application object, and raises callbacks
 * on transitions. Start resolves the handle and starts the timer, Stop disposes the timer and
 * drops the settings subscription, and Release also clears the application and callbacks. Each
 * tick works out the current active and hover state, picks at most one enter or leave event under
 * a lock by comparing with the previous tick, then stores the new state. A leave event first reads
 * the active sheet's selection through the dynamic application object and passes those values to
 * onLeave.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

// 监视主窗口的前台状态与鼠标位置 -> 进入/离开主窗口时，触发回调
internal sealed class WindowWatcher {
  private nint lastForeground = IntPtr.Zero;
  /// <summary>
  /// Starts at MinValue so the first activation always passes the 500 ms debounce.
  /// </summary>
  private DateTime lastActivation = DateTime.MinValue;
  private readonly TimeSpan activationDelay = TimeSpan.FromMilliseconds(500);
  /// <summary>
  /// Guards wasActive, wasOverWindow and lastActivation while a tick decides and advances state.
  /// </summary>
  private readonly object syncRoot = new object();


  [StructLayout(LayoutKind.Sequential)]
  private struct ScreenPoint {
    public int X;
    public int Y;
  }

  [DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();

  [DllImport("user32.dll")]
  private static extern bool GetCursorPos(out ScreenPoint point);

  [DllImport("user32.dll")]
  private static extern IntPtr WindowFromPoint(ScreenPoint point);

  [DllImport("user32.dll")]
  private static extern IntPtr ChildWindowFromPoint(IntPtr parent, ScreenPoint point);

  [DllImport("user32.dll")]
  private static extern IntPtr GetParent(IntPtr window);

  [DllImport("user32.dll")]
  private static extern bool IsWindowVisible(IntPtr window);

  [DllImport("user32.dll")]
  private static extern bool IsWindow(IntPtr window);

  [DllImport("user32.dll")]
  private static extern IntPtr GetAncestor(IntPtr window, uint flags);

  /// <summary>
  /// Returns true when window is root itself or its root ancestor (GetAncestor with GA_ROOT, 2) is
  /// root. A zero handle on either side returns false.
  /// </summary>
  private static bool IsSameRoot(IntPtr window, IntPtr root) {
    if (window == IntPtr.Zero || root == IntPtr.Zero)
      return false;
    if (window == root)
      return true;
    try { return GetAncestor(window, 2) == root; } catch { return false; }
  }

  // ===== Constructor =====
  public WindowWatcher(object application, Action onEnter, Action<string, string, int?, int?, int?, string> onLeave = null, Action onActivated = null) {
    this.application = application;
    this.onEnter = onEnter;
    this.onLeave = onLeave;
    this.onActivated = onActivated;
    InitSettings();
  }

  // ===== Fields =====
  private dynamic application;
  private Action onEnter;
  private Action<string, string, int?, int?, int?, string> onLeave;
  private Action onActivated;
  private Timer timer;
  private bool wasActive = false;
  private bool wasOverWindow = false;
  private AppSettings2 settings;
  private Action<AppSettings2> settingsHandler;
  private IntPtr mainWindow = IntPtr.Zero;
  private volatile bool running = false;
  private int busy = 0; // 简易“忙标志”，确保串行化 

  /// <summary>
  /// If Load throws, settingsHandler stays null and defaults are used, so Start calls this again to
  /// subscribe.
  /// </summary>
  private void InitSettings() {
    try {
      this.settings = SettingsService.Load();
      this.settingsHandler = OnSettingsChanged;
      SettingsService.AddChangedHandler(this.settingsHandler);
    } catch (Exception) {
      this.settings = new AppSettings2();
    }
  }

  // ---------- 公共方法 ----------
  public void Start() {
    try {
      // Returns with running still false when already started, when there is no application, or
      // when the handle below is zero.
      if (running || application == null) {
        return;
      }
      mainWindow = DynamicSource.GetHandle(application);
      if (mainWindow == IntPtr.Zero) {
        return;
      }

      // 确保已订阅设置变更
      if (settingsHandler == null)
        InitSettings();

      // Set before the timer is created, because the first tick 200 ms later returns at once while
      // running is false.
      running = true;
      // 启动定时器
      timer = new Timer(OnTimerTick, null, TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(200));

    } catch (Exception) {
      running = false;
    }
  }



  public void Stop() {
    // Cleared first so that a tick already in progress stops at its checks on running, including
    // the one inside the lock.
    this.running = false;
    try {
      if (timer != null) {
        timer.Dispose();
        timer = null;
      }
      // With the handler cleared, a later Start subscribes again through InitSettings.
      if (this.settingsHandler != null) {
        try {
          SettingsService.RemoveChangedHandler(this.settingsHandler);
        }
        catch { }
        this.settingsHandler = null;
      }
    }
    catch (Exception) { }
  }

  public void Release() {
    this.Stop();
    // 释放用户对象引用
    this.application = null;
    // With application null, a later Start returns at once.
    this.mainWindow = IntPtr.Zero;
    this.onEnter = null;
    this.onLeave = null;
    this.onActivated = null;
  }


  private bool IsCursorOverWindow() {
    try {
      if (application == null) {
        return false;
      }

      // 获取光标下窗口
      ScreenPoint point;
      if (!GetCursorPos(out point)) {
        return false;
      }
      nint target = this.mainWindow;
      nint current = WindowFromPoint(point);
      if (current == IntPtr.Zero) {
        return false;
      }
      // Walks from the window under the cursor up its parent chain and succeeds if any window on
      // it, including the first, is the main window. Stops at a zero parent or a window that is
      // its own parent.
      do {
        if (current == target) {
          return true;
        }
        nint parent = GetParent(current);
        if (parent == IntPtr.Zero || parent == current) {
          break;
        }
        current = parent;
      }
      while (current != IntPtr.Zero);
      return false;
    } catch { return false; }
  }

  private void OnTimerTick(object state) {
    if (this.running == false) { return; }
    // 串行化（简易忙标志）
    if (Interlocked.CompareExchange(ref this.busy, 1, 0) != 0) { return; }
    try {
      if (!running || application == null) {
        return;
      }

      nint foreground, target;
      foreground = GetForegroundWindow();
      target = this.mainWindow;
      if (IsWindow(target) == false) { return; }
      bool isActive = IsSameRoot(foreground, target);
      // With hover activation off, isOverWindow is always false, so wasOverWindow stays false and
      // cases 3 and 4 never fire.
      bool isOverWindow = this.settings.IsHoverActivationEnabled() && this.IsCursorOverWindow();
      lock (this.syncRoot) {
        if (this.running == false) { return; }
        // ===== 触发条件 =====
        bool leave = false;
        bool enter = false;
        // 1) 进入主窗口
        if (isActive && !this.wasActive) {
          DateTime dt = DateTime.Now;
          // Debounce example: activated at 0 s, left at 0.2 s, activated again at 0.4 s. Since 0.4
          // is less than 0.5, neither onActivated nor enter fires, but wasActive is still updated
          // below.
          if ((dt - this.lastActivation) >= this.activationDelay) {
            this.lastActivation = dt;
            try { this.onActivated?.Invoke(); } catch (Exception) { }
            if (this.settings.SyncOnActivate() == true) {
              enter = true;
            } else if (this.settings.SyncOnRestore() == true) {
              enter = true;
            }
          }
        }
        // 2) 离开主窗口
        else if (!isActive && this.wasActive) {
          if (this.settings.SyncOnLeave() == true) {
            leave = true;
          }
        }
        // 3) 鼠标离开主窗口
        else if (this.settings.IsHoverActivationEnabled() && !isOverWindow && this.wasOverWindow) {
          if (this.settings.SyncOnLeave() == true) {
            leave = true;
          }
        }
        // 4) 鼠标进入主窗口
        else if (this.settings.IsHoverActivationEnabled() && isOverWindow && !this.wasOverWindow && this.settings.SyncOnActivate() == true) {
          enter = true;
        }

        // ===== 发送消息 =====
        if (leave && onLeave != null) {
          // When the selection can't be read, onLeave is not called for this transition.
          WindowInfo info = GetSelectionInfo();
          if (info != null) {
            onLeave?.Invoke(info.SheetName, info.Address, info.Row, info.Column, info.Number, info.Text);
          }
        }
        if (enter && onEnter != null) {
          onEnter?.Invoke();
        }

        // ===== 状态推进 =====
        this.wasActive = isActive;
        this.lastForeground = foreground;
        this.wasOverWindow = isOverWindow;
      }
    }
    catch (Exception) { }
    finally { Interlocked.Exchange(ref this.busy, 0); }
  }

  /// <summary>
  /// Any failure or null while reading the sheet, its selection or the selection's flag returns
  /// null. A failure in the inner block keeps the sheet name and leaves the other values null.
  /// Address is never set. Row and column come from the start of the range. Text is read from
  /// column 1 only when startRow is between 1 and selection.count.
  /// </summary>
  private WindowInfo GetSelectionInfo() {
    int startRow = 0, startColumn = 0, endRow = 0, endColumn = 0;
    try {
      var sheet = this.application.ActiveSheet;
      if (sheet == null) {
        return null;
      }
      var selection = sheet.Selection;
      if (selection == null) {
        return null;
      }
      var flag = selection.Flag;
      if (flag == null) {
        return null;
      }

      string sheetName = flag.Name;
      string address = null;
      int? row = null;
      int? column = null;
      int? number = null;
      string text = null;
      try {
        sheet.address(out startRow, out startColumn, out endRow, out endColumn);
        row = startRow;
        column = startColumn;
        number = sheet.Value;
        if (startRow > 0 && startRow <= selection.count) {
          text = selection.Item[startRow, 1];
        }
      } catch (Exception) { }

      var info = new WindowInfo();
      info.SheetName = sheetName;
      info.Address = address;
      info.Row = row;
      info.Column = column;
      info.Number = number;
      info.Text = text;
      return info;
    }
    catch (Exception) {
      return null;
    }
  }

  /// <summary>
  /// Replaces the whole settings reference. A tick reads this field several times, so one tick can
  /// see both old and new settings.
  /// </summary>
  private void OnSettingsChanged(AppSettings2 newSettings) { this.settings = newSettings; }

  private sealed class WindowInfo {
    private string sheetName;
    private string address;
    private int? row;
    private int? column;
    private int? number;
    private string text;

    public string SheetName { get { return sheetName; } set { sheetName = value; } }
    public string Address { get { return address; } set { address = value; } }
    public int? Row { get { return row; } set { row = value; } }
    public int? Column { get { return column; } set { column = value; } }
    public int? Number { get { return number; } set { number = value; } }
    public string Text { get { return text; } set { text = value; } }
  }

}
