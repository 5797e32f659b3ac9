/*
 * Keeps the add-in's user settings in one lazily created, process-wide instance that is backed by
 * a JSON file in the roaming application-data folder and kept in step with that file in both
 * directions. The first read of Instance builds defaults, overlays them with the file through
 * Load, then attaches a FileSystemWatcher whose events are debounced through a one-shot timer into
 * ReloadFromDisk. Save serializes the [JsonProperty] members back to the file and briefly mutes
 * the watcher so its own write does not trigger a reload. When the workspace root has changed,
 * Save also offers to move existing workspace folders. Both Save and ReloadFromDisk raise the
 * static SettingsReloaded event, which other code joins through the Add/Remove handler methods.
 * Validate range-checks edited values with message boxes before a caller saves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Timer = System.Threading.Timer;

namespace quarerix.UserConfig
{
	/// <summary>
	/// With opt-in serialization only members marked [JsonProperty] are read or written, so
	/// ConfigFilePath, McpConfigJson and the private fields never reach the file; AssignFrom uses
	/// the same attribute to decide what to copy.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public sealed class AppSettings
	{
		/// <summary>
		/// Only the Instance getter assigns this; the temporary object that Load deserializes is
		/// never stored here.
		/// </summary>
		private static AppSettings _instance;

		private readonly string _configPath;

		/// <summary>
		/// Created at most once, by EnsureReloadOnConfigChange, and only on the singleton.
		/// </summary>
		private FileSystemWatcher _configWatcher;

		/// <summary>
		/// Replaced on every accepted file event so that only the most recent event leads to a
		/// reload.
		/// </summary>
		private Timer _reloadTimer;

		/// <summary>
		/// Workspace root as of the last Load or successful Save; Save compares the current root
		/// against it to decide whether a migration prompt is needed.
		/// </summary>
		[JsonIgnore]
		private string _lastScannedRootPath;

		/// <summary>
		/// Save pushes this one second ahead before writing, and file events that arrive before
		/// that moment are dropped.
		/// </summary>
		private DateTime _suppressWatcherUntilUtc = DateTime.MinValue;

		/// <summary>
		/// Guards both first-time creation in Instance and the Load inside ReloadFromDisk.
		/// </summary>
		private static readonly object _lock = new object();

		/// <summary>
		/// Raised with the singleton as both sender and payload after every Save and every
		/// ReloadFromDisk.
		/// </summary>
		private static event EventHandler<SettingsEventArgs> SettingsReloaded;

		public static AppSettings Instance
		{
			get
			{
				// Double-checked locking: the outer test keeps later reads lock-free, and the
				// inner test stops a second thread that waited on the lock from building another
				// instance.
				if (_instance == null)
				{
					LogWriter.WriteLog("[性能] AppSettings.Instance 首次访问开始");
					Stopwatch sw = Stopwatch.StartNew();
					lock (_lock)
					{
						if (_instance == null)
						{
							Stopwatch swInner = Stopwatch.StartNew();
							_instance = new AppSettings();
							LogWriter.WriteLog(string.Format("[性能] new AppSettings() 构造完成 | 耗时={0}ms", swInner.ElapsedMilliseconds));
							Stopwatch swLoad = Stopwatch.StartNew();
							_instance.Load();
							LogWriter.WriteLog(string.Format("[性能] AppSettings.Load 完成 | 耗时={0}ms", swLoad.ElapsedMilliseconds));
							// The watcher is attached only after the first Load, which may already
							// have written the file when it was missing or had no workspace root.
							_instance.EnsureReloadOnConfigChange();
						}
						else
						{
							LogWriter.WriteLog(string.Format("[性能] AppSettings.Instance 等待其他线程完成 | 耗时={0}ms", sw.ElapsedMilliseconds));
						}
					}
					LogWriter.WriteLog(string.Format("[性能] AppSettings.Instance 首次访问完成 | 总耗时={0}ms", sw.ElapsedMilliseconds));
				}
				return _instance;
			}
		}

		/// <summary>
		/// The event is static, so a handler stays attached for the life of the process until it is
		/// removed.
		/// </summary>
		internal static void AddSettingsChangedHandler(EventHandler<SettingsEventArgs> handler)
		{
			SettingsReloaded += handler;
		}

		internal static void RemoveSettingsChangedHandler(EventHandler<SettingsEventArgs> handler)
		{
			SettingsReloaded -= handler;
		}

		[Category("运行时信息")]
		[DisplayName("配置文件路径")]
		[Description("当前配置文件的路径")]
		[ReadOnly(true)]
		public string ConfigFilePath => _configPath;

		[JsonProperty]
		[Category("服务器设置")]
		[DisplayName("同步服务器端口")]
		[Description("用于与VSCode同步的服务器端口号（1024-65535）")]
		public int SyncServerPort
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("服务器设置")]
		[DisplayName("独立服务MCP端口")]
		[Description("selrizo-server.exe 提供的 MCP 服务端口号（1024-65535）")]
		public int McpServerPort
		{
			get;
			set;
		}

		[JsonIgnore]
		[Category("服务器设置")]
		[DisplayName("MCP配置JSON")]
		[Description("点击右侧「...」按钮查看并复制 MCP 配置 JSON，粘贴到 Cursor / Trae / Claude Desktop 的 MCP 配置文件中即可使用。")]
		[ReadOnly(true)]
		[Editor(typeof(TextValueEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public string McpConfigJson
		{
			get
			{
				// A zero or negative port falls back to the same value SetDefaults uses; for
				// example, a port of 9000 yields a snippet whose url ends in ":9000/mcp".
				int mcpPort = McpServerPort > 0 ? McpServerPort : 8766;
				return "{\r\n  \"mcpServers\": {\r\n    \"quarerix\": {\r\n      \"url\": \"http://localhost:" + mcpPort.ToString() + "/mcp\"\r\n    }\r\n  }\r\n}";
			}
			// 只读，不允许通过 PropertyGrid 修改内容
			set { }
		}

		[JsonProperty]
		[Category("服务器设置")]
		[DisplayName("HTTP日志端口")]
		[Description("HTTP日志服务器端口号（1024-65535），默认9877")]
		public int HttpLogPort
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("功能设置")]
		[DisplayName("启用鼠标滑过激活")]
		[Description("当鼠标滑过VBE窗口时自动激活同步")]
		public bool EnableMouseHoverActivation
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("功能设置")]
		[DisplayName("自动启动服务")]
		[Description("启动Excel时自动启动同步服务")]
		public bool AutoStartServices
		{
			get;
			set;
		}

		/// <summary>工作簿未连接加载项时，是否允许 CLI 同步已打开的 Excel 工作簿。</summary>
		[JsonProperty]
		[Category("同步设置")]
		[DisplayName("启用 Excel CLI 同步兼容模式")]
		[Description("当工作簿未连接加载项时，允许 CLI 同步已打开的 Microsoft Excel 工作簿。默认开启。")]
		[DefaultValue(true)]
		public bool EnableExcelDirectSyncFallback
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("同步设置")]
		[DisplayName("激活时强制同步")]
		[Description("从VBA外点击VBA窗口激活时，强制从VSCode同步代码到VBA")]
		public bool ForceSyncOnVbaActivate
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("同步设置")]
		[DisplayName("外部为前台时不镜像VBE")]
		[Description("当 VSCode/Trae 在前台时，不在 VBE 内切换 ActiveCodePane（可避免窗口闪一下）。开启后 VBE 中模块可能与编辑器不一致，切到 VBE 后会再同步。默认开启。")]
		public bool SkipVbeModuleMirrorWhenExternalForeground
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("同步设置")]
		[DisplayName("监控间隔(毫秒)")]
		[Description("VBA监控变化的定时器间隔，单位毫秒（100-10000）")]
		public int VbaMonitorIntervalMs
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("同步设置")]
		[DisplayName("同步行号与滚动位置")]
		[Description("与 VSCode/Cursor 中「VBA Sync › 同步行号」一致。关闭时不双向同步行号与编辑器可见区域顶部行（省资源，低配机建议关）。默认关闭。")]
		[DefaultValue(false)]
		public bool LineNumberSyncEnabled
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("同步设置")]
		[DisplayName("同步光标列位置")]
		[Description("与 VSCode/Cursor 中「VBA Sync › 同步光标列」一致。关闭时不做 VBA↔编辑器列号换算（省资源）。默认关闭。开启时通常需同时有行号以便定位。")]
		[DefaultValue(false)]
		public bool CursorColumnSyncEnabled
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("同步设置")]
		[DisplayName("开启双向同步")]
		[Description("开启后，VSCode/Trae 与 VBE 会启用双向自动同步。关闭后将完全关闭双向自动同步，双方仅通过右键菜单或命令手动同步。AI编程场景建议关闭，写完代码后手动执行一次同步命令。")]
		[DefaultValue(true)]
		public bool EnableAutoVbeSync
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("路径设置")]
		[DisplayName("Trae命令路径")]
		[Description("trae.cmd的完整路径")]
		[Editor(typeof(TraePathEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public string TraeCmdPath
		{
			get;
			set;
		}

		/// <summary>
		/// Keys are the project paths passed to Get/SetTraeWindowState and are matched exactly as
		/// given.
		/// </summary>
		[JsonProperty]
		[Browsable(false)]
		public Dictionary<string, TraeProjectWindowState> TraeWindowStatesByProject
		{
			get;
			set;
		}

		[JsonProperty]
		[Browsable(false)]
		public bool TraeDefaultTopMost
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("功能设置")]
		[DisplayName("为Trae添加置顶按钮")]
		[Description("开启后，selrizo-server 会在 Trae 标题栏右上角绘制一个 T 字图钉按钮，可一键切换 Trae 窗口置顶。默认关闭；与 VBE 菜单「置顶窗口 → 为Trae添加置顶按钮」联动。")]
		[DefaultValue(false)]
		public bool TraeOverlayPinButtonEnabled
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("功能设置")]
		[DisplayName("自动检查更新")]
		[Description("启动Excel时自动检查VSCode插件更新")]
		public bool AutoCheckUpdate
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("功能设置")]
		[DisplayName("更新清单地址")]
		[Description("自动检查更新时读取的发布清单（JSON）地址。留空则不检查更新。")]
		public string UpdateFeedUrl
		{
			get;
			set;
		}

		/// <summary>激活服务器地址（ActivationService 从此读取）。</summary>
		[JsonProperty]
		[Browsable(false)]
		public string LicenceServerUrl
		{
			get;
			set;
		}

		/// <summary>
		/// 服务承载模式；1=进程外 selrizo-server；历史值 2（已停用）会自动按 1 处理；3 与 1 同义。
		/// </summary>
		[JsonProperty]
		[Category("服务器设置")]
		[DisplayName("服务承载模式")]
		[Description("当前仅支持进程外 selrizo-server。历史值 2 会自动按 1 处理；值 3 与 1 同义。修改后需重启宿主生效。")]
		[DefaultValue(1)]
		public int ServerHostingMode
		{
			get;
			set;
		}

		/// <summary>将配置中 1/3 以外的承载模式归一为 1（进程外默认）。</summary>
		public void NormalizeServerHostingMode()
		{
			// For example, a stored 2 or 0 becomes 1, while 3 stays 3.
			if (this.ServerHostingMode != 1 && this.ServerHostingMode != 3)
				this.ServerHostingMode = 1;
		}

		/// <summary>
		/// 是否优先使用进程外 `selrizo-server.exe`。
		/// 承载模式先归一，1/3 视为「外部优先」。
		/// </summary>
		public bool PrefersExternalServerHost()
		{
			// Because the mode is normalized first, the result is true for any stored value, and
			// the normalized value is written back to the property.
			this.NormalizeServerHostingMode();
			return this.ServerHostingMode == 1 || this.ServerHostingMode == 3;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[DisplayName("在CAD中禁用插件")]
		[Description("当宿主进程为 AutoCAD、ZWCAD 等 CAD 软件时，跳过插件初始化以避免崩溃。默认开启。")]
		public bool DisableInCad
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[DisplayName("启用宿主进程守护")]
		[Description("开启后，插件会自动清理幽灵进程、检测僵尸宿主并终止。如果在 WPS 中打开新文件时被意外关闭，请关闭此选项。默认开启。")]
		[DefaultValue(true)]
		public bool EnableHostProcessGuard
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[DisplayName("与其他VBE加载项共存时延迟自动启动")]
		[Description("检测到 VBA 代码助手等其它已启用加载项时，不在加载瞬间自动启动同步服务，避免 COM/端口冲突导致 VBE 闪退。可用手动「启动服务」或「开始聊天编程」。默认开启。")]
		[DefaultValue(true)]
		public bool DeferAutoStartWithOtherVbeAddins
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[DisplayName("WPS激进COM恢复")]
		[Description("开启后，WPS 的 COM 探测一旦超时就会立即释放插件持有的 COM 引用以加速退出。为减少误判导致的闪退，默认关闭。")]
		[DefaultValue(false)]
		public bool WpsAggressiveComRecovery
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[Browsable(false)]
		[DisplayName("旧版WPS关闭强制结束（已停用）")]
		[Description("仅保留旧配置兼容性，不控制服务端残留进程回收。")]
		[DefaultValue(false)]
		public bool WpsForceKillOnShutdownTimeout
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[DisplayName("WPS COM探测超时(毫秒)")]
		[Description("WPS 下后台 COM 探测的超时时间。适当增大可减少把短暂卡顿误判为挂死。默认 4000。")]
		[DefaultValue(4000)]
		public int WpsComProbeTimeoutMs
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[Browsable(false)]
		[DisplayName("旧版WPS关闭等待（已停用）")]
		[Description("仅保留旧配置兼容性；请使用确认关闭等待和保守观察两项设置。")]
		[DefaultValue(4000)]
		public int WpsSelfTerminateDelayMs
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[DisplayName("表格确认关闭后等待(秒)")]
		[Description("Excel/WPS 表格已确认无文档、无窗口、插件断连且服务完成清理后，持续空闲的等待时间。范围 1-10 秒，默认 2 秒；保存后下次关闭生效。")]
		[DefaultValue(2)]
		public int HostConfirmedCleanupWaitSeconds
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("兼容性设置")]
		[DisplayName("表格关闭保守观察时间(秒)")]
		[Description("已有安全关闭凭据，但服务清理或空闲状态尚未确认时的观察时间。范围 5-60 秒，默认 6 秒，不得短于确认关闭等待。文档或窗口状态不明时不会仅凭超时强杀。")]
		[DefaultValue(6)]
		public int HostConservativeWaitSeconds
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("开发者选项")]
		[DisplayName("启用开发调试")]
		[Description("开启后跳过服务截止日期检查，允许服务在任何时间正常启动。仅供开发调试使用。")]
		[DefaultValue(false)]
		public bool EnableDevDebug
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("窗体设计")]
		[DisplayName("修改窗体时保存备份")]
		[Description("开启时，预览或更新已有窗体前会导出一份窗体备份到项目文件夹的「窗体备份」目录；关闭则不生成这些历史备份。预览窗口上的「保存备份」复选框会同步此选项。默认关闭（不勾选）。")]
		[DefaultValue(false)]
		public bool PreserveUserFormBackupOnGenerate
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("窗体设计")]
		[DisplayName("预览自动生成倒计时(秒)")]
		[Description("预览 VBA 窗体后，无人点击按钮时自动生成的等待时间（1-3600 秒），默认 10 秒。点击预览中的按钮或左下角倒计时文字可停止本次倒计时；下次打开预览重新计时。")]
		[DefaultValue(10)]
		public int UserFormPreviewAutoGenerateSeconds
		{
			get;
			set;
		}

		[JsonProperty]
		[Category("工作空间设置")]
		[DisplayName("导出方式")]
		[Description("当前目录导出：导出到宿主文件旁边（旧行为）；自定义工作空间导出：导出到统一工作空间目录")]
		[DefaultValue(ExportMode.CustomWorkspace)]
        [TypeConverter(typeof(ExportModeConverter))]
		public ExportMode ExportModeSetting { get; set; }

		[JsonProperty]
		[Category("工作空间设置")]
		[DisplayName("工作空间根目录")]
		[Description("所有 VBA 工程统一存放的根目录。留空则自动选择最大非系统固定盘")]
		[Editor(typeof(FolderPathEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public string WorkspaceRootPath { get; set; }

		/// <summary>
		/// Set to 2 by SetDefaults and otherwise only carried through the file by serialization in
		/// the code shown here.
		/// </summary>
		[JsonProperty]
		[Browsable(false)]
		public int WorkspaceVersion { get; set; }

		// The sync server's listen host, edited in PortConfigWindow (配置中心IP).
		[JsonProperty]
		[Browsable(false)]
		public string RemoteConfigHost { get; set; }

		/// <summary>
		/// Private, yet Load still reaches it through AllowNonPublicDefaultConstructor, so every
		/// deserialized copy starts from SetDefaults as well.
		/// </summary>
		private AppSettings()
		{
			_configPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"selrizo-vbe",
				"appsettings.json");
			SetDefaults();
		}

		/// <summary>
		/// Reset also calls this; it touches only memory, and nothing reaches disk until Save runs.
		/// </summary>
		private void SetDefaults()
		{
			SyncServerPort = 18765;
			McpServerPort = 8766;
			HttpLogPort = 9877;
			RemoteConfigHost = "127.0.0.1";
			EnableMouseHoverActivation = false;
			TraeCmdPath = string.Empty;
			AutoStartServices = true;
			EnableExcelDirectSyncFallback = true;
			ForceSyncOnVbaActivate = false;
			SkipVbeModuleMirrorWhenExternalForeground = true;
			LineNumberSyncEnabled = false;
			CursorColumnSyncEnabled = false;
			EnableAutoVbeSync = true;
			VbaMonitorIntervalMs = 500;
			ServerHostingMode = 1;
			AutoCheckUpdate = true;
			UpdateFeedUrl = string.Empty;
			DisableInCad = true;
			EnableHostProcessGuard = true;
			DeferAutoStartWithOtherVbeAddins = true;
			WpsAggressiveComRecovery = false;
			WpsForceKillOnShutdownTimeout = false;
			WpsComProbeTimeoutMs = 4000;
			WpsSelfTerminateDelayMs = 4000;
			HostConfirmedCleanupWaitSeconds = 2;
			HostConservativeWaitSeconds = 6;
			PreserveUserFormBackupOnGenerate = false;
			UserFormPreviewAutoGenerateSeconds = 10;
			TraeWindowStatesByProject = new Dictionary<string, TraeProjectWindowState>();
			TraeDefaultTopMost = false;
			TraeOverlayPinButtonEnabled = false;
			ExportModeSetting = ExportMode.CustomWorkspace;
			WorkspaceRootPath = string.Empty;
			WorkspaceVersion = 2;
		}

		/// <summary>
		/// Called once by Instance and again by ReloadFromDisk under the lock. Exceptions never
		/// leave this method; they are logged, and the readable file is copied aside.
		/// </summary>
		public void Load()
		{
			try
			{
				if (File.Exists(_configPath))
				{
					JObject json = JObject.Parse(File.ReadAllText(_configPath));
					JsonSerializer serializer = new JsonSerializer
					{
						ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
					};
					// Deserializing into a new instance means keys absent from the file keep that
					// instance's defaults, rather than turning into zero, false or null after
					// AssignFrom.
					AppSettings loaded = json.ToObject<AppSettings>(serializer);
					if (loaded != null)
					{
						AssignFrom(loaded);
					}
					// A file written before ServerHostingMode existed is set to mode 1, whether or
					// not it carries the older VbaEngine key.
					if (!json.ContainsKey("ServerHostingMode"))
					{
						if (json.TryGetValue("VbaEngine", out var legacyEngine) && legacyEngine.Type != JTokenType.Null)
						{
							this.ServerHostingMode = 1;
						}
						else
						{
							this.ServerHostingMode = 1;
						}
					}
					// A file written before this flag existed gets the flag turned on.
					if (!json.ContainsKey("EnableExcelDirectSyncFallback"))
					{
						this.EnableExcelDirectSyncFallback = true;
					}

					NormalizeServerHostingMode();
				}
				else
				{
					// With no file present, the defaults are written out so that the file exists
					// from then on.
					Save();
				}

				// An empty root, whether from a fresh file or a cleared value, is replaced by an
				// automatically chosen location and saved right away.
				if (string.IsNullOrEmpty(WorkspaceRootPath))
				{
					var swWs = Stopwatch.StartNew();
					LogWriter.WriteLog("[性能] Load: 工作空间根目录为空，触发自动选盘");
					WorkspaceRootPath = WorkspaceManager.ChooseWorkspaceLocation();
					LogWriter.WriteLog(string.Format("[性能] Load: 自动选盘完成 | 耗时={0}ms | path={1}", swWs.ElapsedMilliseconds, WorkspaceRootPath));
					Save();
				}
				// Recording the root here means the next Save prompts for migration only if the
				// root is changed after this load.
				_lastScannedRootPath = WorkspaceRootPath;
			}
			catch (Exception ex)
			{
				// A file that can't be read is kept as .bak, so a later Save does not lose it.
				LogWriter.WriteLog("[配置] 加载失败: " + ex.Message);
				// The overwrite flag keeps only the most recent unreadable file as .bak; values
				// assigned before the failure remain in memory.
				try
				{
					if (File.Exists(_configPath))
					{
						File.Copy(_configPath, _configPath + ".bak", true);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Creates the settings folder when needed, because the watcher cannot be started on a
		/// missing directory. The early return on an existing watcher keeps repeated calls from
		/// attaching handlers twice. Any failure is swallowed, which leaves settings working but
		/// without live reload.
		/// </summary>
		private void EnsureReloadOnConfigChange()
		{
			try
			{
				string dir = Path.GetDirectoryName(_configPath);
				string name = Path.GetFileName(_configPath);
				if (string.IsNullOrEmpty(dir))
				{
					return;
				}
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				if (_configWatcher != null)
				{
					return;
				}

				// The filter is the bare file name, so only changes to the settings file itself
				// are reported.
				_configWatcher = new FileSystemWatcher(dir, name)
				{
					NotifyFilter = (NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime)
				};
				_configWatcher.Changed += Config_Watcher_Changed;
				_configWatcher.Created += Config_Watcher_Changed;
				_configWatcher.Renamed += Config_Watcher_Renamed;
				_configWatcher.EnableRaisingEvents = true;
			}
			catch (Exception)
			{
			}
		}

        /// <summary>
        /// Runs on a thread-pool thread, where an uncaught exception would end the process, so all
        /// errors are swallowed.
        /// </summary>
        private void Config_OnTimer(object state)
        {
            try
            {
                ReloadFromDisk();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Also covers writers that save to a temporary file and then rename it onto the settings
        /// file name.
        /// </summary>
        private void Config_Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            Config_OnFileSystemEvent();
        }

        private void Config_Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            Config_OnFileSystemEvent();
        }

        /// <summary>
        /// Debounce: each event disposes any pending timer and starts a new 300 ms one-shot. A
        /// burst of events 100 ms apart therefore produces a single reload 300 ms after the last
        /// event.
        /// </summary>
        private void Config_OnFileSystemEvent()
        {
            try
            {
                if (DateTime.UtcNow < _suppressWatcherUntilUtc)
                {
                    return;
                }

                _reloadTimer?.Dispose();
                _reloadTimer = new Timer(Config_OnTimer, null, 300, Timeout.Infinite);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Load runs under the lock, but the event is raised after the lock is released. When this
        /// is reached from the watcher, handlers run on the timer's thread-pool thread, not on the
        /// UI thread.
        /// </summary>
        public void ReloadFromDisk()
		{
			lock (_lock)
			{
				Load();
			}
			SettingsReloaded?.Invoke(this, new SettingsEventArgs(this));
		}

		/// <summary>
		/// Returns false on any exception. This includes an exception from the migration step,
		/// which runs after the file has already been written.
		/// </summary>
		public bool Save()
		{
			try
			{
				string oldRoot = _lastScannedRootPath;
				string newRoot = WorkspaceRootPath;

				// For example, an old root of "D:\ws" and a new root of "d:\WS" compare equal and
				// no migration is offered. A new root on another drive is offered a migration only
				// if the old folder still exists.
				bool needsMigration = !string.IsNullOrEmpty(oldRoot) &&
									  !string.IsNullOrEmpty(newRoot) &&
									  !string.Equals(oldRoot, newRoot, StringComparison.OrdinalIgnoreCase) &&
									  Directory.Exists(oldRoot);

				string json = JsonConvert.SerializeObject(this, Formatting.Indented);

				string dir = Path.GetDirectoryName(_configPath);
				if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				// The suppression window is set before writing so that the watcher events caused
				// by this write fall inside it.
				_suppressWatcherUntilUtc = DateTime.UtcNow.AddSeconds(1);
				File.WriteAllText(_configPath, json);

				// Updated before migrating, so declining or failing the migration does not bring
				// the prompt back on the next Save.
				_lastScannedRootPath = newRoot;

				if (needsMigration)
				{
					PerformMigration(oldRoot, newRoot);
				}

				SettingsReloaded?.Invoke(this, new SettingsEventArgs(this));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Shows a modal Yes/No prompt and does nothing unless the answer is Yes. It then reports
		/// the counts from MigrateWorkspaces: FirstIndex as migrated projects, SecondIndex as
		/// cleaned folders and ThirdIndex as conflicts, followed by the Tags list. The icon
		/// switches to a warning when Tags is not empty.
		/// </summary>
		private void PerformMigration(string oldRoot, string newRoot)
		{
			if (MessageBox.Show("工作空间根目录已从\r\n" + oldRoot + "\r\n更改为\r\n" + newRoot + "\r\n\r\n是否将已有工作空间迁移到新路径？",
				"工作空间迁移", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
			{
				return;
			}

			var result = WorkspaceManager.MigrateWorkspaces(oldRoot, newRoot);

			StringBuilder sb = new StringBuilder("路径变更检测成功！\r\n\r\n");
			sb.AppendLine();
			sb.AppendLine($"已迁移 {result.FirstIndex} 个项目的工作空间目录至新路径。");
			sb.AppendLine($"清理了 {result.SecondIndex} 个已被自动迁走的遗留空白/测试目录。");

			if (result.ThirdIndex > 0)
			{
				sb.AppendLine($"[!] 发现 {result.ThirdIndex} 个路径冲突，已自动生成带后缀目录，冲突信息已追加保存在：");
			}
			if (result.Tags.Count > 0)
			{
				sb.AppendLine("  " + string.Join(";", result.Tags));
			}
			MessageBox.Show(sb.ToString(), "工作空间跟随迁移完成", MessageBoxButtons.OK,
				result.Tags.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
		}

		/// <summary>
		/// Only restores in-memory defaults; the caller must Save to persist them, and
		/// _lastScannedRootPath is not touched.
		/// </summary>
		public void Reset()
		{
			SetDefaults();
		}

		/// <summary>
		/// Checks run in a fixed order, and the first failure shows a message box and returns
		/// false. The method also has side effects: it normalizes the hosting mode and may create
		/// the workspace folder.
		/// </summary>
		public bool Validate()
		{
			if (SyncServerPort < 1024 || SyncServerPort > 65535)
			{
				MessageBox.Show("同步服务器端口必须在1024-65535范围内！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			if (McpServerPort < 1024 || McpServerPort > 65535)
			{
				MessageBox.Show("MCP服务器端口必须在1024-65535范围内！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			// This clash test runs before HttpLogPort's own range check, so a duplicate port is
			// reported even when the log port is also out of range.
			if (SyncServerPort == McpServerPort || SyncServerPort == HttpLogPort || McpServerPort == HttpLogPort)
			{
				MessageBox.Show("同步服务器端口、MCP端口和HTTP日志端口不能相同！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			if (HttpLogPort < 1024 || HttpLogPort > 65535)
			{
				MessageBox.Show("HTTP日志端口必须在1024-65535范围内！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			// A missing command file is only a warning; answering Yes lets validation continue.
			if (!string.IsNullOrEmpty(TraeCmdPath) && !File.Exists(TraeCmdPath))
			{
				if (MessageBox.Show("Trae命令路径不存在，是否继续？", "路径警告", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
				{
					return false;
				}
			}
			if (VbaMonitorIntervalMs < 100 || VbaMonitorIntervalMs > 10000)
			{
				MessageBox.Show("监控间隔必须在100-10000毫秒范围内！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			if (WpsComProbeTimeoutMs < 1000 || WpsComProbeTimeoutMs > 15000)
			{
				MessageBox.Show("WPS COM 探测超时必须在 1000-15000 毫秒范围内！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			// Each value can be in range while the pair still fails, for example a confirmed wait
			// of 8 with a conservative wait of 6, because 6 is less than 8.
			if (HostConfirmedCleanupWaitSeconds < 1 || HostConfirmedCleanupWaitSeconds > 10 ||
			    HostConservativeWaitSeconds < 5 || HostConservativeWaitSeconds > 60 ||
			    HostConservativeWaitSeconds < HostConfirmedCleanupWaitSeconds)
			{
				MessageBox.Show("宿主关闭等待时间无效：确认关闭 1-10 秒；保守观察 5-60 秒且不能短于确认等待。",
					"参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			if (UserFormPreviewAutoGenerateSeconds < 1 || UserFormPreviewAutoGenerateSeconds > 3600)
			{
				MessageBox.Show("预览自动生成倒计时必须在 1-3600 秒范围内！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
			NormalizeServerHostingMode();

			// The folder is created only for custom-workspace export with a non-empty root;
			// failure to create it rejects the settings.
			if (ExportModeSetting == ExportMode.CustomWorkspace &&
				!string.IsNullOrEmpty(WorkspaceRootPath))
			{
				try
				{
					if (!Directory.Exists(WorkspaceRootPath))
					{
						Directory.CreateDirectory(WorkspaceRootPath);
					}
				}
				catch
				{
					MessageBox.Show($"工作空间根目录不可创建: {WorkspaceRootPath}",
						"参数错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Copies every writable [JsonProperty] property from a freshly loaded instance. Properties
		/// without that attribute, such as McpConfigJson and ConfigFilePath, are not copied. A
		/// null dictionary from JSON "null" is replaced with an empty one.
		/// </summary>
		private void AssignFrom(AppSettings other)
		{
			// A plain property read and write per member; the static Instance property has no
			// [JsonProperty], so it is skipped.
			foreach (System.Reflection.PropertyInfo prop in typeof(AppSettings).GetProperties())
			{
				if (prop.CanWrite && prop.GetCustomAttribute<JsonPropertyAttribute>() != null)
				{
					object value = prop.GetValue(other);
					prop.SetValue(this, value);
				}
			}
			if (TraeWindowStatesByProject == null)
			{
				TraeWindowStatesByProject = new Dictionary<string, TraeProjectWindowState>();
			}
		}

		public bool ShowConfigDialog(IWin32Window owner = null)
		{
			// Reloading first makes the dialog open on the values currently on disk, and it also
			// raises SettingsReloaded.
			ReloadFromDisk();
			using (var dlg = new UserConfigForm())
			{
				return dlg.ShowDialog(owner) == DialogResult.OK;
			}
		}

		/// <summary>
		/// Returns null for a blank path or a path that has no stored entry; a null dictionary is
		/// recreated empty before the lookup.
		/// </summary>
		internal TraeProjectWindowState GetTraeWindowState(string projectPath)
		{
			if (string.IsNullOrWhiteSpace(projectPath))
			{
				return null;
			}
			if (TraeWindowStatesByProject == null)
			{
				TraeWindowStatesByProject = new Dictionary<string, TraeProjectWindowState>();
			}
			TraeProjectWindowState state;
			if (!TraeWindowStatesByProject.TryGetValue(projectPath, out state))
			{
				return null;
			}
			return state;
		}

		/// <summary>
		/// Ignores a blank path or a null state and otherwise overwrites any earlier entry. With
		/// persist set, the whole settings object is written through Save, which raises
		/// SettingsReloaded.
		/// </summary>
		internal void SetTraeWindowState(string projectPath, TraeProjectWindowState state, bool persist)
		{
			if (string.IsNullOrWhiteSpace(projectPath) || state == null)
			{
				return;
			}
			if (TraeWindowStatesByProject == null)
			{
				TraeWindowStatesByProject = new Dictionary<string, TraeProjectWindowState>();
			}
			TraeWindowStatesByProject[projectPath] = state;
			if (persist)
			{
				Save();
			}
		}
	}
}
