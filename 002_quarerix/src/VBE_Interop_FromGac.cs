using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
internal sealed class MethodBaseValue : TypedValue {
	private global::System.Reflection.MethodBase method;
	/// <summary>
	/// Kind tag 21 is what the copy in the TypedValue overload checks for, so the two must stay
	/// equal.
	/// </summary>
	public MethodBaseValue() : base(21) {
	}

	public global::System.Reflection.MethodBase GetMethod() {
		return method;
	}

	public void SetMethod(global::System.Reflection.MethodBase value) {
		method = value;
	}

	public global::System.IntPtr GetFunctionPointer() {
		// Throws NullReferenceException when no method has been set.
		return GetMethod().MethodHandle.GetFunctionPointer();
	}

	[SpecialName]
	public override object __ncad7a5f116ca4fcacc4df980() {
		return GetMethod();
	}

	[SpecialName]
	public override void __ncad7a5f116ca4fcacc4df980(object value) {
		SetMethod((global::System.Reflection.MethodBase)value);
	}

	/// <summary>
	/// Takes over the value from other.mvv() before checking the kind, so a non-21 argument throws
	/// ArgumentOutOfRangeException after that value has already been changed.
	/// </summary>
	public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue other) {
		bgx(other.mvv());
		if (other.bgx() == 21) {
			SetMethod(((MethodBaseValue)other).GetMethod());
		} else {
			throw new global::System.ArgumentOutOfRangeException();
		}
		return this;
	}

	/// <summary>
	/// The clone shares the same MethodBase reference, since reflection objects are not copied.
	/// </summary>
	public override TypedValue Clone() {
		MethodBaseValue copy = new MethodBaseValue();
		copy.SetMethod(method);
		copy.bgx(mvv());
		return copy;
	}
}
/// <summary>
/// Notice sent to the connected client when a module changes. The JsonProperty names fix the wire
/// format, so renaming a property does not change the JSON, but renaming an attribute value does.
/// </summary>
internal sealed class ModuleNotification {
	private string notificationType;
	private string moduleName;
	private string code;
	private string moduleType;
	private string oldName;
	private string newName;
	private string projectId;
	private global::System.DateTime timestamp;
	/// <summary>
	/// Type starts preset, so a notice built without setting it still carries its message type.
	/// </summary>
	private string type = Strings.dkd(-281362632);
	[global::Newtonsoft.Json.JsonPropertyAttribute("type")]
	public string Type {
		get { return type; }
		set { type = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("notificationType")]
	public string NotificationType {
		get { return notificationType; }
		set { notificationType = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("moduleName")]
	public string ModuleName {
		get { return moduleName; }
		set { moduleName = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("code")]
	public string Code {
		get { return code; }
		set { code = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("moduleType")]
	public string ModuleType {
		get { return moduleType; }
		set { moduleType = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("oldName")]
	public string OldName {
		get { return oldName; }
		set { oldName = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("newName")]
	public string NewName {
		get { return newName; }
		set { newName = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("projectId")]
	public string ProjectId {
		get { return projectId; }
		set { projectId = value; }
	}

	[global::Newtonsoft.Json.JsonPropertyAttribute("timestamp")]
	public global::System.DateTime Timestamp {
		get { return timestamp; }
		set { timestamp = value; }
	}
}
internal static class ClockProvider {
	private static TrustedClock clock;
	internal static global::System.DateTime GetCurrentTime() {
		VolumeInfo.ndn(Strings.dkd(-281458397));
		// Created lazily on first use without a lock, so two threads arriving first may each
		// construct a TrustedClock.
		if (clock == null) clock = new TrustedClock();
		VolumeInfo.ndn(Strings.dkd(-281458408));
		return clock.GetTrustedTime();
	}
}
internal static class IntArrayHelper {
	public static bool ArraysEqual(global::System.Int32[] first, global::System.Int32[] second) {
		if (first == second) return true;
		if (first == null || second == null) return false;
		if (first.Length != second.Length) return false;
		for (int i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
		return true;
	}
}
internal static class FileChunkHasher {
	public static global::System.String ComputeChunkHash(global::System.String path, global::Newtonsoft.Json.Linq.JObject spec) {
		byte[] salt = global::System.Convert.FromBase64String(((global::Newtonsoft.Json.Linq.JToken)spec).Value<global::System.String>((object)Strings.dkd(-281363150)) ?? global::System.String.Empty);
		// A missing offsets list gives an empty array, and the digest then covers the salt alone.
		int[] offsets = ((global::System.Collections.Generic.IEnumerable<global::Newtonsoft.Json.Linq.JToken>)spec[Strings.dkd(-281363162)])?.Select((global::System.Func<global::Newtonsoft.Json.Linq.JToken, global::System.Int32>)((token) => token.Value<global::System.Int32>())).ToArray<global::System.Int32>() ?? global::System.Array.Empty<global::System.Int32>();
		// The chunk size defaults to 32 when the field is absent, zero or negative.
		int chunkSize = ((global::Newtonsoft.Json.Linq.JToken)spec).Value<global::System.Nullable<global::System.Int32>>((object)Strings.dkd(-281363160)) ?? 32;
		if (chunkSize <= 0) chunkSize = 32;
		// The length is read once before opening the file, and every bounds check below uses this
		// value.
		long fileLength = new global::System.IO.FileInfo(path).Length;
		global::System.Security.Cryptography.IncrementalHash hash = global::System.Security.Cryptography.IncrementalHash.CreateHash(global::System.Security.Cryptography.HashAlgorithmName.SHA256);
		global::System.String result;
		try {
			// The salt is hashed before any chunk, so the same offsets under a different salt give
			// a different digest. An absent salt adds no bytes.
			hash.AppendData(salt);
			// FileShare.ReadWrite lets the file be hashed while another process has it open for
			// writing. The buffer size equals the chunk size, and RandomAccess fits reads that
			// jump between offsets.
			global::System.IO.FileStream stream = new global::System.IO.FileStream(path, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read, global::System.IO.FileShare.ReadWrite, chunkSize, global::System.IO.FileOptions.RandomAccess);
			try {
				byte[] buffer = new byte[chunkSize];
				foreach (global::System.Int32 offset in offsets) {
					// Every chunk must lie wholly inside the file, or the whole hash is abandoned
					// rather than hashing a short chunk. The sum is done in long so that, say,
					// offset 2147483600 plus chunk 100 cannot wrap negative in int.
					if (offset < 0 || ((long)offset + (long)chunkSize) > fileLength) throw new global::System.InvalidOperationException(Strings.dkd(-281363173));
					stream.Seek(offset, global::System.IO.SeekOrigin.Begin);
					int filled = 0;
					// Read may return fewer bytes than asked, so it loops until the chunk is full.
					// A zero read means the file shrank after its length was taken.
					while (filled < chunkSize) {
						int read = stream.Read(buffer, filled, chunkSize - filled);
						if (read == 0) throw new global::System.IO.EndOfStreamException();
						filled += read;
					}

					// Chunks are appended in list order, so reordering offsets changes the digest,
					// and a repeated offset is hashed twice.
					hash.AppendData(buffer);
				}
			} finally {
				((global::System.IDisposable)stream).Dispose();
			}

			// The 32-byte SHA-256 digest becomes a 64-character lowercase hex string.
			result = global::System.BitConverter.ToString(hash.GetHashAndReset()).Replace(Strings.dkd(-281344324), global::System.String.Empty).ToLowerInvariant();
		} finally {
			if (hash != null) ((global::System.IDisposable)hash).Dispose();
		}

		return result;
	}
}
internal sealed class Int32Value : TypedValue {
	private global::System.Int32 value;
	/// <summary>
	/// Kind tag 1, which the case 1 branch below relies on when copying from another Int32Value.
	/// </summary>
	public Int32Value() : base(1)

	{
	}

	public Int32Value(global::System.Int32 value) : this() {
		this.value = value;
	}

	public global::System.Int32 Value() {
		return value;
	}

	public void Value(global::System.Int32 value) {
		this.value = value;
	}

	[SpecialName]
	public override object __ncad7a5f116ca4fcacc4df980() {
		return Value();
	}

	/// <summary>
	/// Unsigned, 64-bit and floating values are cast in the default unchecked context: 4294967295u
	/// becomes -1, and 2.9 becomes 2 by truncation. Other types go through Convert.ToInt32, which
	/// rounds and throws on overflow.
	/// </summary>
	[SpecialName]
	public override void __ncad7a5f116ca4fcacc4df980(object value) {
		global::System.Int32 result;
		switch (value) {
			case global::System.UInt16 _:
				result = (global::System.Int32)((global::System.UInt16)value);
				break;
			case global::System.UInt32 _:
				result = (global::System.Int32)((global::System.UInt32)value);
				break;
			case global::System.Int64 _:
				result = (global::System.Int32)((global::System.Int64)value);
				break;
			case global::System.UInt64 _:
				result = (global::System.Int32)((global::System.UInt64)value);
				break;
			case global::System.Single _:
				result = (global::System.Int32)((global::System.Single)value);
				break;
			case global::System.Double _:
				result = (global::System.Int32)((global::System.Double)value);
				break;
			default:
				result = global::System.Convert.ToInt32(value);
				break;
		}

		Value(result);
	}

	public override TypedValue Clone() {
		Int32Value copy = new Int32Value();
		copy.Value(value);
		copy.bgx(mvv());
		return copy;
	}

	/// <summary>
	/// Converts from the other value according to its kind tag. Any kind not listed throws, after
	/// the mvv value has already been taken over.
	/// </summary>
	public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue other) {
		bgx(other.mvv());
		int kind = other.bgx();
		int result;
		switch (kind) {
			case 15:
				// A boolean becomes 1 or 0.
				result = global::System.Convert.ToByte(((BooleanValue2)other).GetBoolValue());
				break;
			case 12:
				result = ((UInt32Value)other).hha();
				break;
			case 26:
				result = ((Int16Node)other).GetValue();
				break;
			case 1:
				result = ((Int32Value)other).Value();
				break;
			case 17:
				result = ((SByteValue)other).GetValue();
				break;
			case 16:
				result = ((UInt16Variant)other).GetValue();
				break;
			case 13:
				result = global::System.Convert.ToInt32(((LongVariant)other).GetValue());
				break;
			case 19:
				result = global::System.Convert.ToInt32((((BooleanValue)other).hga()));
				break;
			case 7:
				result = global::System.Convert.ToInt32(((ObjectValue2)other).GetObjectValue());
				break;
			case 0:
				result = (global::System.Int32)((global::System.IntPtr)((IntPtrValue)other).dhb());
				break;
			case 20:
				// The pointer goes through UInt32, so on 64-bit only its low 32 bits survive,
				// reinterpreted as signed.
				result = (global::System.Int32)(global::System.UInt32)((global::System.UIntPtr)((UIntPtrValue)other).duk());
				break;
			case 22:
				result = (global::System.Int32)((FloatValueNode)other).GetValue();
				break;
			case 8:
				result = (global::System.Int32)((BoolValue)other).bhc();
				break;
			case 14:
				result = (global::System.Int32)((UInt64Node)other).GetValue();
				break;
			case 3:
				result = (global::System.Int32)((UintValueNode)other).Value();
				break;
			default:
				throw new global::System.ArgumentOutOfRangeException();
		}

		Value(result);
		return this;
	}
}
internal sealed class UsageCounter {
	internal global::System.Collections.Generic.Dictionary<global::System.String, ConfigEntry2> Tokens;
	internal global::System.Int32 PeriodDays;
	internal global::System.DateTime FirstSeen;
	internal global::System.DateTime LastSeen;
	internal global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32> Counts;
	public UsageCounter(global::System.Collections.Generic.Dictionary<global::System.String, ConfigEntry2> tokens, global::System.Int32 periodDays, global::System.DateTime firstSeen) {
		Tokens = tokens;
		PeriodDays = periodDays;
		FirstSeen = firstSeen;
		LastSeen = firstSeen;
		Counts = new global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>();
	}

	internal void SetLastSeen(global::System.DateTime value) {
		// Ignores the default value and anything on or before 1 January 2000, so an unset or reset
		// clock cannot overwrite LastSeen. A later but earlier-than-current date is still
		// accepted.
		if (value != default(global::System.DateTime) && value > new global::System.DateTime(2000, 1, 1)) {
			LastSeen = value;
		}
	}

	/// <summary>
	/// Each key in the argument overwrites the stored count rather than adding to it. Keys absent
	/// from the argument keep their counts, and null is ignored.
	/// </summary>
	internal void MergeCounts(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32> counts) {
		if (counts != null) {
			foreach (var pair in counts) {
				Counts[pair.Key] = pair.Value;
			}
		}
	}

	/// <summary>
	/// Returns a copy, so callers cannot change Counts through it.
	/// </summary>
	internal global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32> CloneCounts() {
		return new global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>(Counts);
	}

	internal global::System.Int32 GetCount(global::System.String key) {
		if (!Counts.ContainsKey(key)) return 0;
		return Counts[key];
	}

	internal void Increment(global::System.String key) {
		if (!Counts.ContainsKey(key)) {
			Counts[key] = 0;
		}

		Counts[key]++;
	}

	internal global::System.Int32 GetRemainingDays() {
		// The current time comes from the trusted clock, not the local system clock.
		return DateTimeHelpers.RemainingDays(ClockProvider.GetCurrentTime(), FirstSeen, LastSeen, PeriodDays);
	}

	internal global::System.Boolean IsExpired() {
		// Zero remaining days already counts as expired.
		return GetRemainingDays() <= 0;
	}
}
internal sealed partial class BlockCache {
	private readonly global::System.Object syncRoot = new object();
	private CacheEntry[] slots;
	private global::System.Collections.Generic.Dictionary<global::System.Int32, CacheEntry> lookup;
	private volatile global::System.Boolean initialized = false;
	private CacheConfig config;
	private global::System.Collections.Generic.Dictionary<global::System.Int32, global::System.WeakReference> references;
	private global::System.Object referenceLock;
	private global::System.Int32 pruneThreshold;
	private global::System.Object[] recent;
	private global::System.Int32 recentIndex = 0;
	public BlockCache(CacheConfig config) {
		this.config = config;
	}

	private void EnsureInitialized() {
		// Double-checked with a volatile flag, so readers that see initialized also see the fully
		// built fields.
		if (initialized) return;
		lock (syncRoot) {
			if (initialized) return;
			slots = new CacheEntry[config.bfl()];
			for (int i = 0; i < config.bfl(); i++) {
				slots[i] = new CacheEntry();
			}

			lookup = new global::System.Collections.Generic.Dictionary<global::System.Int32, CacheEntry>();
			references = new global::System.Collections.Generic.Dictionary<global::System.Int32, global::System.WeakReference>();
			referenceLock = new global::System.Object();
			pruneThreshold = config.bfm();
			recent = new global::System.Object[config.bfn()];
			initialized = true;
		}
	}

	public void Store(CacheEntry entry) {
		EnsureInitialized();
		lock (syncRoot) {
			CacheEntry slot;
			// A key that is already cached only has its timestamp refreshed. Its data is not
			// replaced.
			if (lookup.TryGetValue(entry.dse, out slot) && slot != null) {
				slot.dsg = entry.dsg;
				return;
			}

			// Evicts the slot with the earliest dsg timestamp.
			int i;
			int oldest = 0;
			global::System.DateTime oldestTime = slots[0].dsg;
			for (i = 1; i < config.bfl(); i++) {
				if (slots[i].dsg < oldestTime) {
					oldest = i;
					oldestTime = slots[i].dsg;
				}
			}

			slot = slots[oldest];
			// A slot's byte buffer is allocated on first use and then reused. The evicted key is
			// mapped to null rather than removed.
			if (slot.dsd == null) {
				slot.dsd = new byte[config.bfj()];
			} else lookup[slot.dse] = null;
			CopyEntry(entry, slot);
			lookup[slot.dse] = slot;
			// Null mappings pile up with eviction and are swept once the map passes twice the slot
			// count, for example above 16 entries with 8 slots.
			if (lookup.Count > (config.bfl() * 2)) PurgeEmptySlots();
		}
	}

	private void PurgeEmptySlots() {
		global::System.Collections.Generic.Dictionary<global::System.Int32, CacheEntry> map = lookup;
		global::System.Collections.Generic.List<global::System.Int32> emptyKeys = new global::System.Collections.Generic.List<global::System.Int32>();
		foreach (var pair in map) {
			if (pair.Value == null) emptyKeys.Add(pair.Key);
		}

		foreach (int key in emptyKeys) {
			map.Remove(key);
		}
	}

	public global::System.Boolean TryLoad(global::System.Int32 key, ref CacheEntry target) {
		// Nothing can be stored before initialization, so this returns false without taking the
		// lock.
		if (!initialized) return false;
		lock (syncRoot) {
			CacheEntry cached;
			if (lookup.TryGetValue(key, out cached) && cached != null) {
				CopyEntry(cached, target);
				return true;
			}
		}

		return false;
	}

	private void CopyEntry(CacheEntry source, CacheEntry target) {
		// Stamps the source with the current time, so loads count as use as well as stores when
		// choosing the oldest slot.
		source.dsg = global::System.DateTime.UtcNow;
		target.dse = source.dse;
		target.dsf = source.dsf;
		target.dsg = source.dsg;
		// Copies exactly bfj bytes, so both buffers must be at least that long.
		global::System.Buffer.BlockCopy(source.dsd, 0, target.dsd, 0, config.bfj());
	}

	private void KeepAlive(global::System.Object item) {
		// A ring of strong references keeps recently used buffers from being collected while only
		// weakly referenced. Items already present are not added again, and the oldest entry is
		// overwritten.
		for (int i = 0; i < recent.Length; i++) {
			if (recent[i] == item) return;
		}

		recent[recentIndex] = item;
		recentIndex++;
		if (recentIndex == recent.Length) recentIndex = 0;
	}

	private void PruneDeadReferences() {
		// The map is rebuilt only when it reaches the threshold. The new threshold is twice the
		// survivors but at least 10, so 7 live entries give 14.
		if (references.Count >= pruneThreshold) {
			global::System.Collections.Generic.Dictionary<global::System.Int32, global::System.WeakReference> alive = new global::System.Collections.Generic.Dictionary<global::System.Int32, global::System.WeakReference>();
			foreach (var pair in references) {
				if (pair.Value.IsAlive) alive.Add(pair.Key, pair.Value);
			}

			references = alive;
			pruneThreshold = global::System.Math.Max(alive.Count * 2, 10);
		}
	}

	public void PutBuffer(global::System.Int32 key, global::System.Byte[] data, global::System.Int32 offset, global::System.Int32 count, global::System.Boolean complete) {
		EnsureInitialized();
		// Buffers have their own lock, separate from syncRoot, so slot operations and buffer
		// operations do not block each other.
		lock (referenceLock) {
			global::System.WeakReference reference;
			CachedBuffer buffer = null;
			if (references.TryGetValue(key, out reference)) {
				buffer = reference.Target as CachedBuffer;
			}

			if (buffer != null) {
				// An existing buffer is only ever replaced by a longer count, never shrunk.
				if (buffer.Data.Length < count) buffer.dxm(data, offset, count, complete);
			} else {
				PruneDeadReferences();
				buffer = new CachedBuffer(data, offset, count, complete);
				references[key] = new global::System.WeakReference(buffer);
			}

			KeepAlive(buffer);
		}
	}

	public global::System.Boolean TryGetBuffer(global::System.Int32 key, global::System.Byte[] target, global::System.Int32 offset, global::System.Int32 count, out global::System.Int32 copied) {
		copied = 0;
		if (!initialized) return false;
		lock (referenceLock) {
			int available;
			global::System.WeakReference reference;
			if (!references.TryGetValue(key, out reference)) return false;
			CachedBuffer buffer = reference.Target as CachedBuffer;
			if (buffer == null) return false;
			available = buffer.Data.Length;
			copied = count;
			// A shorter buffer is served only when it is marked complete, and then copied is its
			// length instead of count.
			if (available < count) {
				if (!buffer.Complete) return false;
				copied = available;
			}

			global::System.Buffer.BlockCopy(buffer.Data, 0, target, offset, copied);
			KeepAlive(buffer);
		}

		return true;
	}

	private sealed partial class CachedBuffer {
		public byte[] Data;
		public bool Complete;
		public CachedBuffer() {
		}

		public CachedBuffer(byte[] data, int offset, int count, bool complete) {
			dxm(data, offset, count, complete);
		}
	}
}
