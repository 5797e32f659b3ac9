using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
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
