using System.Linq;
using Newtonsoft.Json.Linq;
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
