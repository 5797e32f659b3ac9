/// <summary>
/// Reply to a client request. The JsonProperty names fix the wire format independently of the
/// property names.
/// </summary>
internal sealed class ModuleResponse : StatusMessage {
	/// <summary>
	/// Type starts preset, so every reply carries its message type unless it is overwritten.
	/// </summary>
	private string type = Strings.dkd(-281362477);
	private bool success;
	private string message;
	private string error;
	private string requestId;
	private string moduleName;
	[global::Newtonsoft.Json.JsonPropertyAttribute("type")]
	public string Type {
		get { return type; }
		set { type = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("requestId")]
	public string RequestId {
		get { return requestId; }
		set { requestId = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("success")]
	public bool Success {
		get { return success; }
		set { success = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("message")]
	public string Message {
		get { return message; }
		set { message = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("error")]
	public string Error {
		get { return error; }
		set { error = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("moduleName")]
	public string ModuleName {
		get { return moduleName; }
		set { moduleName = value; }
	}
}
internal static class VolatileHelper {
	private static volatile int zero = 0;
	private static volatile int sink;
	/// <summary>
	/// Despite the name, it overwrites the argument with zero read from a volatile field and writes
	/// it to a volatile sink. Volatile accesses cannot be removed by the JIT.
	/// </summary>
	public static void ReadVolatile(ref byte value) {
		value = (byte)zero;
		sink = value;
	}

	public static void ReadVolatile(ref int value) {
		value = zero;
		sink = value;
	}

	/// <summary>
	/// The long receives zero, and only its low 32 bits reach the int sink.
	/// </summary>
	public static void ReadVolatile(ref long value) {
		value = zero;
		sink = (int)value;
	}

	public static void ReadVolatile(ref char value) {
		value = (char)zero;
		sink = value;
	}

	public static void ClearRange(global::System.Array array, int index, int length) {
		global::System.Array.Clear(array, index, length);
	}

	public static void ClearAll(global::System.Array array) {
		// Clears GetLength(0) elements from index 0, which is the whole array only when it is
		// one-dimensional.
		ClearRange(array, 0, array.GetLength(0));
	}
}
internal sealed class FlagSet {
	private bool flag;
	private int count;
	public FlagSet() {
	}

	internal bool GetFlag() {
		return this.flag;
	}

	private void SetFlag(bool value) {
		this.flag = value;
	}

	internal int GetCount() {
		return this.count;
	}

	private void SetCount(int value) {
		this.count = value;
	}

	/// <summary>
	/// Active needs both the flag and at least one counted item.
	/// </summary>
	internal bool IsActive() {
		return this.GetFlag() && this.GetCount() > 0;
	}

	/// <summary>
	/// Builds from a dynamic source whose member is enumerated. For each item, the first member is
	/// compared without case against a fixed string, and the second is read as int. A matching item
	/// must carry 1 or the call throws. A matching item sets the flag, even if it repeats. A
	/// non-matching item adds to the count only when its value is 1.
	/// </summary>
	internal static FlagSet FromDynamic(object source) {
		// Call sites are created on first use and cached in static fields, without locking.
		if (CallSiteCache.TruthSite == null)
			CallSiteCache.TruthSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, bool>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.UnaryOperation(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, global::System.Linq.Expressions.ExpressionType.IsTrue, typeof(FlagSet), new global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
		if (CallSiteCache.EqualitySite == null)
			CallSiteCache.EqualitySite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object, object>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.BinaryOperation(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, global::System.Linq.Expressions.ExpressionType.Equal, typeof(FlagSet), new global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null), global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.Constant, null) }));
		// Null is tested through the dynamic binder, so a null source throws before any member is
		// read.
		if (CallSiteCache.TruthSite.Target(CallSiteCache.TruthSite, CallSiteCache.EqualitySite.Target(CallSiteCache.EqualitySite, source, null))) throw new global::System.InvalidOperationException(Strings.dkd(-281368530));
		FlagSet result = new FlagSet();
		if (CallSiteCache.EnumerableSite == null)
			CallSiteCache.EnumerableSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, global::System.Collections.IEnumerable>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.Convert(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(global::System.Collections.IEnumerable), typeof(FlagSet)));
		if (CallSiteCache.MemberSite == null)
			CallSiteCache.MemberSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.GetMember(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281345203), typeof(FlagSet), new global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
		foreach (var item in CallSiteCache.EnumerableSite.Target(CallSiteCache.EnumerableSite, CallSiteCache.MemberSite.Target(CallSiteCache.MemberSite, source))) {
			if (CallSiteCache.StringSite == null)
				CallSiteCache.StringSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, string>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.Convert(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ConvertExplicit, typeof(string), typeof(FlagSet)));
			if (CallSiteCache.FirstMemberSite == null)
				CallSiteCache.FirstMemberSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.GetMember(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281345224), typeof(FlagSet), new global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			bool isFlag = global::System.String.Equals(CallSiteCache.StringSite.Target(CallSiteCache.StringSite, CallSiteCache.FirstMemberSite.Target(CallSiteCache.FirstMemberSite, item)), Strings.dkd(-281298314), global::System.StringComparison.OrdinalIgnoreCase);
			if (CallSiteCache.IntSite == null)
				CallSiteCache.IntSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, int>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.Convert(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.ConvertExplicit, typeof(int), typeof(FlagSet)));
			if (CallSiteCache.SecondMemberSite == null)
				CallSiteCache.SecondMemberSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.GetMember(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, Strings.dkd(-281345310), typeof(FlagSet), new global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
			bool isOne = CallSiteCache.IntSite.Target(CallSiteCache.IntSite, CallSiteCache.SecondMemberSite.Target(CallSiteCache.SecondMemberSite, item)) == 1;
			// A matching item whose value is not exactly 1 is rejected rather than ignored.
			if (isFlag && !isOne) throw new global::System.InvalidOperationException(Strings.dkd(-281368567));
			if (isFlag)
				result.SetFlag(true);
			else if (isOne) {
				result.SetCount(result.GetCount() + 1);
			}
		}

		return result;
	}

	private static class CallSiteCache {
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object, object>> EqualitySite;
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, bool>> TruthSite;
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object>> FirstMemberSite;
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, string>> StringSite;
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object>> SecondMemberSite;
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, int>> IntSite;
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, object>> MemberSite;
		public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, global::System.Collections.IEnumerable>> EnumerableSite;
	}
}
