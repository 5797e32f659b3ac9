/*
 * Helpers for the partial ComponentExporter class: a record of cached project and module details,
 * a SHA-256 hashing helper, and a lookup that turns a state object into a string through
 * PathResolver. It also holds small worker objects that probe the editor window handle, locate a
 * project by path, or run a callback, plus static classes that keep dynamic call sites. Every
 * dynamic operation goes through a call site that is created the first time its code path runs and
 * is stored in a static field, so all ComponentExporter instances reuse it. The probe and locator
 * objects read and write fields on their Owner, so Owner must be set before their methods run.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using quarerix;

internal sealed partial class ComponentExporter
{
	/// <summary>
	/// Written only by ApplyState in this file, which copies the monitor interval in milliseconds
	/// from the settings.
	/// </summary>
	private int baseDelay;

	/// <summary>缓存的项目与模块信息。</summary>
	private sealed class CacheItem
	{
		/// <summary>
		/// Plain holder for one project/module entry: each value has a getter and setter pair, and
		/// no setter checks its input, so null strings are stored as given.
		/// </summary>
		private string projectName;

		private int projectId;

		private string projectPath;

		private string moduleName;

		private string moduleKind;

		/// <summary>
		/// Stays DateTime.MinValue until SetModifiedAt is called.
		/// </summary>
		private DateTime modifiedAt;

		public string GetProjectName() => projectName;

		public void SetProjectName(string value) => projectName = value;

		public int GetProjectId() => projectId;

		public void SetProjectId(int value)
		{
			projectId = value;
		}

		public string GetProjectPath() => projectPath;

		public void SetProjectPath(string value) => projectPath = value;

		public string GetModuleName() => moduleName;

		public void SetModuleName(string value) => moduleName = value;

		public string GetModuleKind() => moduleKind;

		public void SetModuleKind(string value) => moduleKind = value;

		public DateTime GetModifiedAt() => modifiedAt;

		public void SetModifiedAt(DateTime value)
		{
			modifiedAt = value;
		}
	}

	/// <summary>通过路径解析器取得字符串结果，失败或为空时返回 null。</summary>
	private string TryGetDynamicString(object state)
	{
		// Each call site below is built only when its static slot is still null and is then
		// reused, so binder setup happens once per process rather than on every call.
		try
		{
			if (ResolveCallSites.ResolveInvoker == null)
			{
				// The first argument is flagged as a static type, so the call binds to a static
				// member of whichever Type is passed in. The member name comes from the Strings
				// table and the second argument is bound by its runtime type.
				ResolveCallSites.ResolveInvoker = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281384662), null, typeof(ComponentExporter), new CSharpArgumentInfo[2]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			// Runs the first static call on PathResolver with the caller's state; the result stays
			// dynamic until it is converted below.
			object resolved = ResolveCallSites.ResolveInvoker.Target(ResolveCallSites.ResolveInvoker, typeof(PathResolver), state);
			if (ResolveCallSites.TruthTest == null)
			{
				// An IsTrue unary site turns a dynamic result into a bool so it can drive the if
				// statement below.
				ResolveCallSites.TruthTest = CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(ComponentExporter), new CSharpArgumentInfo[1]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			CallSite<Func<CallSite, object, bool>> truthSite = ResolveCallSites.TruthTest;
			if (ResolveCallSites.EmptyCheckInvoker == null)
			{
				ResolveCallSites.EmptyCheckInvoker = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281409775), null, typeof(ComponentExporter), new CSharpArgumentInfo[2]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			// Runs a static member of string on the resolved object. When the truth test on that
			// result passes, the method returns null and never reads a value.
			object emptyCheck = ResolveCallSites.EmptyCheckInvoker.Target(ResolveCallSites.EmptyCheckInvoker, typeof(string), resolved);
			if (truthSite.Target(truthSite, emptyCheck))
			{
				return null;
			}
			if (ResolveCallSites.TextConverter == null)
			{
				ResolveCallSites.TextConverter = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(ComponentExporter)));
			}
			CallSite<Func<CallSite, object, string>> convertSite = ResolveCallSites.TextConverter;
			if (ResolveCallSites.ValueInvoker == null)
			{
				ResolveCallSites.ValueInvoker = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281384687), null, typeof(ComponentExporter), new CSharpArgumentInfo[2]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			// Reads the value from the resolved object through a second static PathResolver call.
			// The conversion site then binds a runtime conversion to string, which throws when the
			// value cannot be converted.
			object value = ResolveCallSites.ValueInvoker.Target(ResolveCallSites.ValueInvoker, typeof(PathResolver), resolved);
			return convertSite.Target(convertSite, value);
		}
		catch (Exception)
		{
			// Any failure ends here, including resolver errors and binder errors from a wrong
			// member or type. A caller therefore gets null both for an empty result and for an
			// error, and cannot tell them apart.
			return null;
		}
	}

	/// <summary>计算字符串的SHA256哈希值。</summary>
	/// <returns>输入不为空时返回哈希值的Base64编码字符串；否则返回空字符串。</returns>
	private string HashToBase64(string text)
	{
		// Null and empty input both give an empty string, not the hash of an empty string.
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}
		// A new SHA256 instance is created per call and disposed by the using block.
		using (SHA256 sHA = SHA256.Create())
		{
			// Text is hashed as UTF-8 bytes, so the same text always gives the same hash.
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			byte[] value = sHA.ComputeHash(bytes);
			// The 32-byte digest always encodes to 44 Base64 characters ending in one '=' (32
			// bytes make 10 full 3-byte groups plus 2 leftover bytes).
			return Convert.ToBase64String(value);
		}
	}

	private void ApplyState(AppSettings2 settings)
	{
		// The value is copied once, so a later change to the settings has no effect until
		// ApplyState runs again.
		baseDelay = settings.GetMonitorIntervalMs();
	}

	private void HandleNotification(object state)
	{
		// The object parameter gives the method a single-object callback signature; its argument
		// is ignored.
		EvictExpired();
	}

	private string DescribeSession() => GetResolvedPath();

	private string DescribeValue(object state)
	{
		// Returns null whenever the lookup fails or finds an empty result, so callers must handle
		// null.
		return TryGetDynamicString(state);
	}

	private sealed class ProbeState
	{
		/// <summary>
		/// Must be set before ResolveWindowHandle runs, which reads Owner.application and writes
		/// Owner.lastForegroundWindow and Owner.failureCount.
		/// </summary>
		public ComponentExporter Owner;

		/// <summary>
		/// True after a nonzero handle is read, or after a COMException carrying one of the three
		/// accepted codes; false otherwise.
		/// </summary>
		public bool Resolved;

		/// <summary>取得VBA编辑器主窗口的句柄。</summary>
		internal void ResolveWindowHandle()
		{
			try
			{
				if (ProbeCallSites.HandleConverter == null)
				{
					ProbeCallSites.HandleConverter = CallSite<Func<CallSite, object, long>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(long), typeof(ComponentExporter)));
				}
				CallSite<Func<CallSite, object, long>> convertSite = ProbeCallSites.HandleConverter;
				if (ProbeCallSites.HandleGetter == null)
				{
					// Invokes a one-argument instance member, named from the Strings table, on the
					// object produced from the application.
					ProbeCallSites.HandleGetter = CallSite<Func<CallSite, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281311445), null, typeof(ComponentExporter), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				CallSite<Func<CallSite, object, object>> handleSite = ProbeCallSites.HandleGetter;
				if (ProbeCallSites.SourceInvoker == null)
				{
					ProbeCallSites.SourceInvoker = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.Get(-281385761), null, typeof(ComponentExporter), new CSharpArgumentInfo[2]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				// A static member of DynamicSource maps Owner.application to the object that the
				// handle member is then invoked on. The result is converted to long at runtime.
				object source = ProbeCallSites.SourceInvoker.Target(ProbeCallSites.SourceInvoker, typeof(DynamicSource), Owner.application);
				long num = convertSite.Target(convertSite, handleSite.Target(handleSite, source));
				// A zero handle leaves the previously stored foreground window unchanged.
				if (num != 0L)
				{
					// Converting long to IntPtr throws OverflowException in a 32-bit process when
					// the value is out of range. That exception reaches the general catch and sets
					// Resolved to false.
					Owner.lastForegroundWindow = (IntPtr)num;
				}
				Resolved = num != 0;
			}
			catch (COMException ex)
			{
				// ErrorCode is a signed int, so it is reinterpreted as uint to compare with the
				// unsigned constants; a negative HRESULT becomes a value above 2^31.
				uint num2 = (uint)ex.ErrorCode;
				// The three listed codes count as resolved even though no handle was read; only
				// other codes are logged.
				Resolved = num2 == 2148189298u || num2 == 2147549450u || num2 == 2147549185u;
				if (!Resolved)
				{
					LogWriter.LogMessage(string.Format(Strings.Get(-281385790), num2, ex.Message));
				}
			}
			catch (Exception ex2)
			{
				// Any non-COM failure is logged with its exception type name and message, and the
				// probe is marked unresolved.
				LogWriter.LogMessage(Strings.Get(-281385853) + ex2.GetType().Name + Strings.Get(-281330820) + ex2.Message);
				Resolved = false;
			}
			finally
			{
				// Runs on every outcome, success or failure, and resets the owner's failure
				// counter atomically to zero.
				Interlocked.Exchange(ref Owner.failureCount, 0);
			}
		}
	}

	private sealed class CallbackInvoker
	{
		/// <summary>
		/// Must be set before use; a null delegate throws NullReferenceException, and the catch
		/// below swallows it silently.
		/// </summary>
		public Action Callback;

		/// <summary>执行回调，忽略异常。</summary>
		internal void InvokeCallbackSafely(object state)
		{
			// Every exception from the callback is dropped, so the caller gets no sign that it
			// failed.
			try
			{
				Callback();
			}
			catch (Exception)
			{
			}
		}
	}

	private sealed class ProjectLocator
	{
		/// <summary>
		/// May start as null. It is replaced by a newly built manager when the first lookup finds
		/// nothing, so later reads of this field see the new one.
		/// </summary>
		public VbaModuleManager ModuleManager;

		/// <summary>项目文件路径。</summary>
		public string ProjectPath;

		/// <summary>
		/// Passed to the VbaModuleManager constructor when the manager has to be rebuilt.
		/// </summary>
		public object ProjectHandle;

		/// <summary>
		/// Always receives the lookup result through SetResult, including null when nothing was
		/// found or an error occurred.
		/// </summary>
		public ModuleCollector Releaser;

		public ComponentExporter Owner;

		/// <summary>按路径查找项目，找不到时重建模块管理器后再查找一次。</summary>
		internal void FindOrOpenProject()
		{
			object obj = null;
			// Both catch blocks swallow every exception, so a failed lookup and a project that
			// does not exist both report null.
			try
			{
				// A null manager skips the first lookup and goes straight to the rebuild.
				obj = ((ModuleManager != null) ? ModuleManager.FindProjectByPath(ProjectPath) : null);
				// The rebuild runs only when nothing was found and the owner is not disposed;
				// after disposal the result stays null.
				if (obj == null && !Owner.disposed)
				{
					ProjectLocator locator = this;
					if (SyncCallSites.ManagerCreator == null)
					{
						// Binds a constructor call on VbaModuleManager, chosen at runtime from the
						// runtime type of ProjectHandle.
						SyncCallSites.ManagerCreator = CallSite<Func<CallSite, Type, object, VbaModuleManager>>.Create(Binder.InvokeConstructor(CSharpBinderFlags.None, typeof(ComponentExporter), new CSharpArgumentInfo[2]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
						}));
					}
					locator.ModuleManager = SyncCallSites.ManagerCreator.Target(SyncCallSites.ManagerCreator, typeof(VbaModuleManager), ProjectHandle);
					// A second lookup with the fresh manager; if it also returns null, null is
					// what gets reported.
					obj = ModuleManager.FindProjectByPath(ProjectPath);
				}
			}
			catch (COMException)
			{
			}
			catch
			{
			}
			finally
			{
				// In finally, so the result is set exactly once, whatever happened above.
				Releaser.SetResult(obj);
			}
		}
	}

	[Serializable]
	private sealed class StringPassthrough
	{
		/// <summary>
		/// A static slot holding one delegate shared by all code in the process; it starts null.
		/// </summary>
		public static Func<string, string> CachedTransform;

		public static readonly StringPassthrough Instance = new StringPassthrough();

		/// <summary>
		/// Returns its argument unchanged, including null.
		/// </summary>
		internal string Identity(string value)
		{
			return value;
		}
	}

	private sealed class ScriptBinder
	{
		/// <summary>
		/// Must be set before either method runs, since both call it directly.
		/// </summary>
		public WebSocketBridge Session;

		internal bool IsReady()
		{
			return Session.HasConnections();
		}

		/// <summary>
		/// Does the same check as IsReady, so both methods always give the same answer at a given
		/// moment.
		/// </summary>
		internal bool IsReadyForRetry()
		{
			return Session.HasConnections();
		}
	}

	/// <summary>
	/// Holds call sites that start null and are filled on first use. The generic arguments fix each
	/// site's shape, for example SetAdder adds a dynamic value to a HashSet&lt;string&gt; and
	/// returns nothing.
	/// </summary>
	private static class ReflectionCache
	{
		public static CallSite<Func<CallSite, object, object>> ObjectGetter;

		public static CallSite<Action<CallSite, HashSet<string>, object>> SetAdder;

		public static CallSite<Func<CallSite, object, object>> ValueGetter;
	}

	/// <summary>
	/// Sites typed Func&lt;CallSite, Type, object, VbaModuleManager&gt; bind to a static type and
	/// one dynamic argument and return a VbaModuleManager. The object-to-bool sites are truth tests
	/// for conditions.
	/// </summary>
	private static class ProjectLookupSites
	{
		public static CallSite<Func<CallSite, Type, object, VbaModuleManager>> ProjectFinder;

		public static CallSite<Func<CallSite, object, object, object>> ObjectCombiner;

		public static CallSite<Func<CallSite, object, bool>> TruthTest;

		public static CallSite<Func<CallSite, object, object, object>> ObjectJoiner;

		public static CallSite<Func<CallSite, object, bool>> TruthCheck;

		public static CallSite<Func<CallSite, Type, object, object>> StaticMemberReader;

		public static CallSite<Func<CallSite, Type, object, object>> StaticMemberWriter;

		public static CallSite<Func<CallSite, object, bool>> TruthProbe;

		public static CallSite<Func<CallSite, Type, object, VbaModuleManager>> ProjectOpener;

		/// <summary>
		/// Takes a VbaModuleManager, one dynamic value and a string, and returns a dynamic result.
		/// </summary>
		public static CallSite<Func<CallSite, VbaModuleManager, object, string, object>> ProjectMemberSetter;

		public static CallSite<Func<CallSite, object, object>> ObjectPassthrough;

		public static CallSite<Func<CallSite, object, bool>> TruthGate;

		public static CallSite<Func<CallSite, object, bool>> TruthGuard;
	}

	/// <summary>
	/// Sites for creating a module manager, reading through it, and converting a dynamic result to
	/// a module name string.
	/// </summary>
	private static class ModuleAccessSites
	{
		public static CallSite<Func<CallSite, Type, object, VbaModuleManager>> ModuleManagerCreator;

		public static CallSite<Func<CallSite, object, object, object>> ModuleAccessor;

		public static CallSite<Func<CallSite, object, bool>> AccessCheck;

		public static CallSite<Func<CallSite, VbaModuleManager, object, object>> ModuleReader;

		public static CallSite<Func<CallSite, object, string>> ModuleNameReader;
	}

	private static class CallSiteCache
	{
		public static CallSite<Func<CallSite, Type, object, VbaModuleManager>> ProjectCreator;

		public static CallSite<Func<CallSite, object, object, object>> ProjectAccessor;

		public static CallSite<Func<CallSite, object, bool>> ProjectCheck;

		public static CallSite<Func<CallSite, object, object, object>> ProjectMutator;

		public static CallSite<Func<CallSite, object, bool>> ProjectVerifier;

		/// <summary>
		/// Typed with ComponentExporter as the first argument, so the exporter instance itself is
		/// passed as the receiver or first operand.
		/// </summary>
		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeAccessor;

		public static CallSite<Func<CallSite, object, string>> ProjectNameReader;

		public static CallSite<Action<CallSite, ComponentExporter, object>> BridgeAction;
	}

	/// <summary>
	/// CountReader converts a dynamic value to int, and the two text sites convert dynamic values
	/// to string.
	/// </summary>
	private static class RegisterCallSites
	{
		public static CallSite<Func<CallSite, object, object>> ValueReader;

		public static CallSite<Func<CallSite, object, string>> TextReader;

		public static CallSite<Func<CallSite, object, object>> ValueConverter;

		public static CallSite<Func<CallSite, object, int>> CountReader;

		public static CallSite<Func<CallSite, ComponentExporter, object, string, object>> TextInvoker;

		public static CallSite<Func<CallSite, object, string>> TextConverter;
	}

	/// <summary>
	/// Sites whose first argument is ComponentExporter take the exporter instance; the
	/// object-to-bool sites feed conditions.
	/// </summary>
	private static class DispatchSites
	{
		public static CallSite<Action<CallSite, ComponentExporter, object, Dictionary<string, string>>> DictionarySetter;

		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeReader;

		public static CallSite<Func<CallSite, object, object, object>> BinaryDispatcher;

		public static CallSite<Func<CallSite, object, bool>> BoolDispatcher;

		public static CallSite<Func<CallSite, object, object>> ObjectDispatcher;

		public static CallSite<Func<CallSite, object, string>> TextDispatcher;

		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeInvoker;

		public static CallSite<Func<CallSite, object, bool>> FlagDispatcher;

		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeCaller;

		public static CallSite<Func<CallSite, object, object, object>> ThreeArgDispatcher;

		public static CallSite<Func<CallSite, object, bool>> FlagGate;

		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeWriter;

		public static CallSite<Func<CallSite, string, object, object>> TypedDispatcher;

		public static CallSite<Func<CallSite, object, bool>> FlagCheck;

		public static CallSite<Func<CallSite, object, string>> TextSource;

		/// <summary>
		/// Takes the exporter plus three dynamic arguments and returns a dynamic result.
		/// </summary>
		public static CallSite<Func<CallSite, ComponentExporter, object, object, object, object>> QuadDispatcher;

		public static CallSite<Func<CallSite, object, bool>> FlagVerifier;

		public static CallSite<Func<CallSite, object, string>> TextRender;

		public static CallSite<Func<CallSite, object, string>> TextFormatter;
	}

	private static class ExportSites
	{
		public static CallSite<Func<CallSite, object, object>> ObjectExporter;

		public static CallSite<Func<CallSite, object, string>> TextExporter;

		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeExporter;

		/// <summary>
		/// An action site taking the exporter, three strings and one dynamic value, with no return
		/// value.
		/// </summary>
		public static CallSite<Action<CallSite, ComponentExporter, string, string, string, object>> ExportWriter;
	}

	private static class CallSiteCaches
	{
		public static CallSite<Func<CallSite, object, object>> ObjectReader;

		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeReader;

		public static CallSite<Func<CallSite, object, string>> TextReader;

		public static CallSite<Func<CallSite, object, object>> ObjectWriter;

		public static CallSite<Func<CallSite, object, int>> CountReader;

		/// <summary>
		/// An action site on a static type with one dynamic value, a string and a bool.
		/// </summary>
		public static CallSite<Action<CallSite, Type, object, string, bool>> MemberSetter;

		public static CallSite<Action<CallSite, ComponentExporter, object, string>> BridgeSetter;

		public static CallSite<Func<CallSite, ComponentExporter, object, object>> BridgeGetter;

		public static CallSite<Func<CallSite, object, string>> TextGetter;

		public static CallSite<Action<CallSite, ComponentExporter, object, string>> BridgeNotifier;
	}

	private static class BinderCache
	{
		public static CallSite<Func<CallSite, object, object, object>> BinaryInvoker;

		/// <summary>
		/// FlagInvoker takes the bool as its first operand and FlagCombiner takes it as its second,
		/// so the two cannot be swapped.
		/// </summary>
		public static CallSite<Func<CallSite, bool, object, object>> FlagInvoker;

		public static CallSite<Func<CallSite, object, bool, object>> FlagCombiner;

		public static CallSite<Func<CallSite, object, bool>> BoolReader;

		public static CallSite<Func<CallSite, object, bool>> BoolChecker;

		public static CallSite<Func<CallSite, object, object>> ValueGetter;

		public static CallSite<Func<CallSite, object, string>> TextGetter;

		public static CallSite<Func<CallSite, object, object>> ObjectGetter;

		public static CallSite<Func<CallSite, object, string>> TextReader;

		public static CallSite<Func<CallSite, object, object>> ObjectConverter;

		public static CallSite<Func<CallSite, object, int>> CountReader;

		public static CallSite<Action<CallSite, ComponentExporter, object>> BridgeSetter;

		public static CallSite<Func<CallSite, object, object>> ObjectInvoker;

		public static CallSite<Func<CallSite, object, object>> ObjectProbe;
	}

	private static class DictionarySites
	{
		public static CallSite<Action<CallSite, ComponentExporter, object, Dictionary<string, string>>> DictionarySetter;
	}

	private static class JsonSites
	{
		public static CallSite<Func<CallSite, object, object>> ObjectReader;

		public static CallSite<Func<CallSite, object, int>> CountReader;

		public static CallSite<Func<CallSite, object, object>> ObjectWriter;

		public static CallSite<Func<CallSite, object, JToken>> TokenReader;

		public static CallSite<Func<CallSite, object, object>> ObjectMapper;

		/// <summary>
		/// Takes a JToken, one dynamic value and a JObject, and returns a dynamic result.
		/// </summary>
		public static CallSite<Func<CallSite, JToken, object, JObject, object>> TokenMerger;
	}

	private static class ConversionCallSites
	{
		public static CallSite<Func<CallSite, object, object>> ObjectReader;

		public static CallSite<Func<CallSite, object, object>> ObjectWriter;

		public static CallSite<Func<CallSite, object, string>> TextReader;
	}

	/// <summary>
	/// A general pool of sites, each null until its first use assigns it.
	/// </summary>
	private static class GeneralSites
	{
		public static CallSite<Func<CallSite, object, object, object>> BinaryInvoker;

		public static CallSite<Func<CallSite, object, bool>> BoolChecker;

		public static CallSite<Func<CallSite, object, object>> ObjectReader;

		public static CallSite<Func<CallSite, object, string>> TextReader;

		public static CallSite<Func<CallSite, object, object>> ObjectWriter;

		public static CallSite<Func<CallSite, object, string>> TextWriter;

		public static CallSite<Func<CallSite, object, object>> ObjectGetter;

		public static CallSite<Func<CallSite, object, object>> ObjectSetter;

		public static CallSite<Func<CallSite, object, object, object>> BinaryCombiner;

		public static CallSite<Func<CallSite, object, bool>> BoolGate;

		public static CallSite<Func<CallSite, object, object>> ObjectHolder;

		public static CallSite<Func<CallSite, Type, object, object>> TypedReader;

		public static CallSite<Func<CallSite, Type, object, object>> TypedWriter;

		public static CallSite<Func<CallSite, object, object>> ObjectRelay;

		public static CallSite<Func<CallSite, object, object, object>> BinaryRelay;

		public static CallSite<Func<CallSite, object, bool>> BoolProbe;

		public static CallSite<Func<CallSite, object, object>> ObjectSink;

		/// <summary>
		/// Takes the exporter and two dynamic arguments, and returns a dynamic result.
		/// </summary>
		public static CallSite<Func<CallSite, ComponentExporter, object, object, object>> TripleInvoker;

		public static CallSite<Func<CallSite, object, object, object>> BinaryRouter;

		public static CallSite<Func<CallSite, object, bool>> BoolRouter;

		public static CallSite<Func<CallSite, object, object>> ObjectRouter;

		public static CallSite<Func<CallSite, object, string>> TextRouter;

		public static CallSite<Func<CallSite, object, object>> ObjectCarrier;

		public static CallSite<Func<CallSite, object, string>> TextCarrier;

		public static CallSite<Func<CallSite, object, object>> ObjectKeeper;
	}
}
