/// <summary>
/// Groups several small internal types. PrimitiveReader decodes booleans, integers, floating-point
/// values, decimals, strings and chars from a StreamBase, and several fixed-width values are stored
/// in shuffled byte orders. StabilityDetector reports when one handle has stayed in a ready state
/// long enough. SessionMessage, StatusMessage and ModuleSyncMessage are JSON message shapes.
/// LogWriter is a static file logger with timing helpers; it sets up its path once in its static
/// constructor, and if that setup fails every later write is silently skipped.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Property | System.AttributeTargets.Field | System.AttributeTargets.Event | System.AttributeTargets.Parameter | System.AttributeTargets.ReturnValue | System.AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
[Marker]
internal sealed class ByteValueAttribute : System.Attribute {
    /// <summary>
    /// Holds the array passed to the array constructor as given, not a copy, so later changes made
    /// by the caller show through here.
    /// </summary>
    public readonly byte[] bytes;
    public ByteValueAttribute(byte value) {
        // Wraps the single byte in a one-element array, so readers of bytes always get an array
        // from either constructor.
        bytes = new byte[]{value};
    }
    public ByteValueAttribute(byte[] values) {
        bytes = values;
    }
}
/// <summary>
/// Reports true once the same handle has been seen in the accepted state (state 0, visible, not
/// busy) across consecutive observations spanning at least 500 ms.
/// </summary>
internal sealed class StabilityDetector {
    private System.IntPtr lastHandle;
    private System.Nullable<double> stableSince;
    private double lastTimestamp;
    internal bool Observe(System.IntPtr handle, int state, bool isVisible, bool isBusy, double timestamp) {
        // Any disqualifying input, including a zero handle or a NaN or infinite timestamp, clears
        // all tracking, so the next good observation starts a fresh 500 ms window.
        if (handle == System.IntPtr.Zero || state != 0 || !isVisible || isBusy || double.IsNaN(timestamp) || double.IsInfinity(timestamp)) {
            Reset();
            return false;
        }
        // Restarts the window on a new handle, on the first observation, when time runs backwards,
        // or when more than 5000 ms passed since the last call. Example: calls at 1000, 1300 and
        // 1600 for one handle return false, false, true; a next call at 7000 has a gap of 5400,
        // restarts the window and returns false.
        if (lastHandle != handle || !stableSince.HasValue || timestamp < lastTimestamp || timestamp - lastTimestamp > 5000d) {
            lastHandle = handle;
            stableSince = timestamp;
        }
        // Updated on every accepted call, so the 5000 ms gap check measures between consecutive
        // observations rather than from the start of the window.
        lastTimestamp = timestamp;
        return timestamp - stableSince.Value >= 500d;
    }
    internal void Reset() {
        lastHandle = System.IntPtr.Zero;
        stableSince = null;
        lastTimestamp = 0d;
    }
}
/// <summary>
/// Immutable five-value carrier with value equality; Newtonsoft serializes Kind and Payload as
/// "type" and "data" and the other three under their own property names.
/// </summary>
internal sealed class SessionMessage<T0, T1, T2, T3, T4> {
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 _kind;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 _sessionId;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T2 _event;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T3 _hostPid;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T4 _payload;
    [System.Diagnostics.DebuggerHidden]
    public SessionMessage(T0 type, T1 sessionId, T2 @event, T3 hostPid, T4 data) {
        _kind = type;
        _sessionId = sessionId;
        _event = @event;
        _hostPid = hostPid;
        _payload = data;
    }
    [Newtonsoft.Json.JsonProperty("type")]
    public T0 Kind {
        get {
            return _kind;
        }
    }
    public T1 sessionId {
        get {
            return _sessionId;
        }
    }
    public T2 @event {
        get {
            return _event;
        }
    }
    public T3 hostPid {
        get {
            return _hostPid;
        }
    }
    [Newtonsoft.Json.JsonProperty("data")]
    public T4 Payload {
        get {
            return _payload;
        }
    }
    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj) {
        SessionMessage<T0, T1, T2, T3, T4> other = obj as SessionMessage<T0, T1, T2, T3, T4>;
        // The == here is a reference check because no operator is overloaded; otherwise all five
        // fields are compared in order with the default comparers, so a null field equals only
        // null.
        return this == other || other != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(_kind, other._kind) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(_sessionId, other._sessionId) && System.Collections.Generic.EqualityComparer<T2>.Default.Equals(_event, other._event) && System.Collections.Generic.EqualityComparer<T3>.Default.Equals(_hostPid, other._hostPid) && System.Collections.Generic.EqualityComparer<T4>.Default.Equals(_payload, other._payload);
    }
    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode() {
        // Uses the same default comparers as Equals, so two instances that are Equals always
        // produce the same hash; each step multiplies the running value by a constant and adds the
        // next field's hash.
        return ((((-788941658 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(_kind)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(_sessionId)) * -1521134295 + System.Collections.Generic.EqualityComparer<T2>.Default.GetHashCode(_event)) * -1521134295 + System.Collections.Generic.EqualityComparer<T3>.Default.GetHashCode(_hostPid)) * -1521134295 + System.Collections.Generic.EqualityComparer<T4>.Default.GetHashCode(_payload);
    }
    [System.Diagnostics.DebuggerHidden]
    public override string ToString() {
        string format = Strings.Get(-281340203);
        object[] values = new object[5];
        // Null fields become null entries, which string.Format renders as empty text.
        values[0] = _kind != null ? _kind.ToString() : null;
        values[1] = _sessionId != null ? _sessionId.ToString() : null;
        values[2] = _event != null ? _event.ToString() : null;
        values[3] = _hostPid != null ? _hostPid.ToString() : null;
        values[4] = _payload != null ? _payload.ToString() : null;
        return string.Format(null, format, values);
    }
}
/// <summary>
/// Pairs a name with a dictionary; the dictionary is stored by reference, so the caller and the
/// entry share one instance.
/// </summary>
internal sealed class ConfigEntry {
    private string name;
    private System.Collections.Generic.Dictionary<string, string> values;
    internal ConfigEntry(string name, System.Collections.Generic.Dictionary<string, string> values) {
        SetName(name);
        SetValues(values);
    }
    internal string GetName() {
        return name;
    }
    internal void SetName(string value) {
        name = value;
    }
    internal System.Collections.Generic.Dictionary<string, string> GetValues() {
        return values;
    }
    internal void SetValues(System.Collections.Generic.Dictionary<string, string> value) {
        values = value;
    }
}
/// <summary>
/// Two-field JSON shape written under the names "type" and "timestamp".
/// </summary>
internal class StatusMessage {
    private string messageType;
    private System.DateTime timestamp;
    [Newtonsoft.Json.JsonPropertyAttribute("type")]
    public string MessageType {
        get {
            return messageType;
        }
        set {
            messageType = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("timestamp")]
    public System.DateTime Timestamp {
        get {
            return timestamp;
        }
        set {
            timestamp = value;
        }
    }
}
/// <summary>
/// Base for TypedValue kinds that carry no value: any get or set of Value throws
/// InvalidOperationException, so code that reads Value has to steer clear of these instances.
/// </summary>
internal abstract class SentinelBase : TypedValue {
    public SentinelBase(int kind) : base(kind) {
    }
    public override object Value {
        get {
            throw new System.InvalidOperationException();
        }
        set {
            throw new System.InvalidOperationException();
        }
    }
}
/// <summary>
/// Reads primitives from a StreamBase, decoding text through one stateful UTF-8 decoder and reusing
/// its byte and char buffers across calls; after Close or Dispose, every read throws.
/// </summary>
internal sealed class PrimitiveReader : System.IDisposable {
    private StreamBase source;
    /// <summary>
    /// Holds at least 16 bytes, which FillBuffer(16) in ReadDecimal depends on.
    /// </summary>
    private byte[] buffer;
    private System.Text.Decoder decoder;
    private byte[] charBytes;
    private char[] singleChar;
    /// <summary>
    /// Sized from maxCharsSize so that one 128-byte chunk always decodes into it in a single call.
    /// </summary>
    private char[] charBuffer;
    private int maxCharsSize;
    /// <summary>
    /// When true, each character takes two bytes, which doubles the byte budget in
    /// InternalReadChars and the bytes read per step in ReadOneChar.
    /// </summary>
    private bool isUnicode;
    /// <summary>
    /// Lets char reads decode straight from the BufferStream's own buffer and lets ReadInt32
    /// delegate to it, instead of copying through charBytes or buffer.
    /// </summary>
    private bool isBufferStream;
    private byte[] scratch;
    private System.IO.MemoryStream scratchStream;
    private System.IO.BinaryReader scratchReader;
    public PrimitiveReader(StreamBase input) : this(input, new System.Text.UTF8Encoding()) {
    }
    private PrimitiveReader(StreamBase input, System.Text.Encoding encoding) {
        if (input == null) {
            throw new System.ArgumentNullException();
        }
        if (encoding == null) {
            throw new System.ArgumentNullException();
        }
        if (!input.IsReadable()) {
            throw new System.ArgumentException();
        }
        source = input;
        decoder = encoding.GetDecoder();
        maxCharsSize = encoding.GetMaxCharCount(128);
        int minBufferSize = encoding.GetMaxByteCount(1);
        // For UTF-8 the maximum byte count of one char is below 16, so in practice the floor sets
        // the buffer size.
        if (minBufferSize < 16) {
            minBufferSize = 16;
        }
        buffer = new byte[minBufferSize];
        charBuffer = null;
        charBytes = null;
        isUnicode = encoding is System.Text.UnicodeEncoding;
        isBufferStream = source is BufferStream;
    }
    public StreamBase GetSource() {
        return source;
    }
    public void Close() {
        Dispose(true);
    }
    /// <summary>
    /// Clears source before closing it, so a second Dispose finds null and does nothing; the nulled
    /// fields make EnsureOpen throw on later reads.
    /// </summary>
    private void Dispose(bool disposing) {
        if (disposing) {
            StreamBase stream = source;
            source = null;
            if (stream != null) {
                stream.Close();
            }
        }
        source = null;
        buffer = null;
        decoder = null;
        charBytes = null;
        singleChar = null;
        charBuffer = null;
    }
    void System.IDisposable.Dispose() {
        Dispose(true);
    }
    /// <summary>
    /// Decodes a full character rather than one byte and then restores the saved position; returns
    /// -1 without reading when CanRead is false.
    /// </summary>
    public int PeekByte() {
        EnsureOpen();
        if (!source.CanRead()) {
            return -1;
        }
        long position = source.CurrentPosition();
        int value = ReadCharCode();
        source.SetPosition(position);
        return value;
    }
    public int ReadCharCode() {
        EnsureOpen();
        return ReadOneChar();
    }
    public bool ReadBoolean() {
        FillBuffer(1);
        return buffer[0] != 0;
    }
    public byte ReadByte() {
        EnsureOpen();
        int value = source.ReadByte();
        if (value == -1) {
            throw new System.Exception();
        }
        return (byte)value;
    }
    public sbyte ReadSByte() {
        FillBuffer(1);
        return (sbyte)buffer[0];
    }
    public char ReadChar() {
        int value = ReadCharCode();
        if (value == -1) {
            throw new System.Exception();
        }
        return (char)value;
    }
    /// <summary>
    /// The top bit of flags gives the sign and bits 16 to 23 give the scale. Example: lo 12345, mid
    /// 0, hi 0, flags 0x80020000 give -123.45.
    /// </summary>
    private static decimal DecimalFromParts(int lo, int mid, int hi, int flags) {
        bool isNegative = (flags & int.MinValue) != 0;
        byte scale = (byte)(flags >> 16);
        return new decimal(lo, mid, hi, isNegative, scale);
    }
    internal static decimal DecimalFromBytes(byte[] bytes) {
        // Each group of four bytes is assembled little-endian into lo, mid, hi and flags, in that
        // order.
        int lo = bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24;
        int mid = bytes[4] | bytes[5] << 8 | bytes[6] << 16 | bytes[7] << 24;
        int hi = bytes[8] | bytes[9] << 8 | bytes[10] << 16 | bytes[11] << 24;
        int flags = bytes[12] | bytes[13] << 8 | bytes[14] << 16 | bytes[15] << 24;
        return DecimalFromParts(lo, mid, hi, flags);
    }
    /// <summary>
    /// The string is prefixed with its byte length as a 7-bit varint; a negative length throws
    /// IOException and zero returns an empty string without touching the buffers.
    /// </summary>
    public string ReadString() {
        int length;
        int position = 0;
        EnsureOpen();
        length = ReadVarLength();
        if (length < 0) {
            throw new System.IO.IOException();
        }
        if (length == 0) {
            return string.Empty;
        }
        if (charBytes == null) {
            charBytes = new byte[128];
        }
        if (charBuffer == null) {
            charBuffer = new char[maxCharsSize];
        }
        System.Text.StringBuilder builder = null;
        do {
            int bytesRead, charsRead;
            // Reads at most 128 bytes per pass. Example: a length of 300 reads chunks of 128, 128
            // and 44.
            int chunk = length - position > 128 ? 128 : length - position;
            bytesRead = source.Read(charBytes, 0, chunk);
            // A stream that ends before the declared length throws instead of returning a short
            // string.
            if (bytesRead == 0) {
                throw new System.Exception();
            }
            // The decoder keeps bytes of a multi-byte character split across chunks and emits that
            // character with the next chunk, so charsRead can be smaller than bytesRead.
            charsRead = decoder.GetChars(charBytes, 0, bytesRead, charBuffer, 0);
            // Fast path: when the whole string arrives in the first read, it is built directly
            // from charBuffer without a StringBuilder.
            if (position == 0 && bytesRead == length) {
                return new string(charBuffer, 0, charsRead);
            }
            if (builder == null) {
                builder = new System.Text.StringBuilder(length);
            }
            builder.Append(charBuffer, 0, charsRead);
            // Advances by bytes rather than chars, because the length prefix counts bytes.
            position += bytesRead;
        } while (position < length);
        return builder.ToString();
    }
    public int ReadCharsInto(char[] target, int index, int count) {
        if (target == null) {
            throw new System.ArgumentNullException(Strings.Get(-281339279), Strings.Get(-281339292));
        }
        if (index < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (count < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (target.Length - index < count) {
            throw new System.ArgumentException();
        }
        EnsureOpen();
        return InternalReadChars(target, index, count);
    }
    /// <summary>
    /// Fills target with up to count chars and returns how many were stored; it returns fewer only
    /// when the stream runs out.
    /// </summary>
    private int InternalReadChars(char[] target, int index, int count) {
        int charsRead = 0;
        int numBytes = 0;
        int remaining = count;
        if (charBytes == null) {
            charBytes = new byte[128];
        }
        while (remaining > 0) {
            // Requests one byte per wanted char (two when isUnicode), capped at 128, so a pass
            // never decodes more chars than remain.
            numBytes = remaining;
            if (isUnicode) {
                numBytes <<= 1;
            }
            if (numBytes > 128) {
                numBytes = 128;
            }
            if (isBufferStream) {
                BufferStream stream = (BufferStream)source;
                int position = stream.GetPosition();
                // The count returned by Advance is used as the number of bytes to decode, starting
                // at the position captured before the call.
                numBytes = stream.Advance(numBytes);
                if (numBytes == 0) {
                    // End of data returns the partial count already stored rather than throwing.
                    return count - remaining;
                }
                charsRead = decoder.GetChars(stream.GetBuffer(), position, numBytes, target, index);
            } else {
                numBytes = source.Read(charBytes, 0, numBytes);
                if (numBytes == 0) {
                    return count - remaining;
                }
                charsRead = decoder.GetChars(charBytes, 0, numBytes, target, index);
            }
            remaining -= charsRead;
            index += charsRead;
        }
        return count;
    }
    /// <summary>
    /// Feeds bytes to the decoder one character unit at a time until it yields a char, and returns
    /// -1 when the stream is already at its end.
    /// </summary>
    private int ReadOneChar() {
        int charsRead = 0;
        int numBytes = 0;
        long savedPosition = 0L;
        if (source.CanRead()) {
            savedPosition = source.CurrentPosition();
        }
        if (charBytes == null) {
            charBytes = new byte[128];
        }
        if (singleChar == null) {
            singleChar = new char[1];
        }
        // A multi-byte UTF-8 character takes several iterations: the decoder buffers the partial
        // bytes and returns 0 chars until the sequence is complete.
        while (charsRead == 0) {
            numBytes = isUnicode ? 2 : 1;
            int value = source.ReadByte();
            charBytes[0] = (byte)value;
            if (value == -1) {
                numBytes = 0;
            }
            if (numBytes == 2) {
                value = source.ReadByte();
                charBytes[1] = (byte)value;
                if (value == -1) {
                    // When Unicode input has only one byte left, only that byte is passed to the
                    // decoder.
                    numBytes = 1;
                }
            }
            if (numBytes == 0) {
                return -1;
            }
            try {
                charsRead = decoder.GetChars(charBytes, 0, numBytes, singleChar, 0);
            } catch {
                if (source.CanRead()) {
                    source.Seek(savedPosition - source.CurrentPosition(), 1);
                }
                throw;
            }
        }
        return singleChar[0];
    }
    /// <summary>
    /// Returns an array shorter than count when the stream ends early; it never pads.
    /// </summary>
    public char[] ReadCharArray(int count) {
        EnsureOpen();
        if (count < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        char[] chars = new char[count];
        int read = InternalReadChars(chars, 0, count);
        if (read != count) {
            char[] copy = new char[read];
            // BlockCopy counts bytes, so read chars take 2 * read bytes.
            System.Buffer.BlockCopy(chars, 0, copy, 0, 2 * read);
            chars = copy;
        }
        return chars;
    }
    public int ReadBytesInto(byte[] target, int index, int count) {
        if (target == null) {
            throw new System.ArgumentNullException();
        }
        if (index < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (count < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        if (target.Length - index < count) {
            throw new System.ArgumentException();
        }
        EnsureOpen();
        return source.Read(target, index, count);
    }
    private void EnsureOpen() {
        if (source == null) {
            throw new System.Exception();
        }
    }
    /// <summary>
    /// Loops until count bytes arrive or a read returns 0; a short stream yields a trimmed array
    /// rather than an exception.
    /// </summary>
    public byte[] ReadBytes(int count) {
        if (count < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        EnsureOpen();
        byte[] result = new byte[count];
        int total = 0;
        do {
            int read = source.Read(result, total, count);
            if (read == 0) {
                break;
            }
            total += read;
            count -= read;
        } while (count > 0);
        if (total != result.Length) {
            byte[] copy = new byte[total];
            System.Buffer.BlockCopy(result, 0, copy, 0, total);
            result = copy;
        }
        return result;
    }
    /// <summary>
    /// Needs exactly count bytes in buffer and throws if the stream ends first; a single byte goes
    /// through ReadByte instead of Read.
    /// </summary>
    private void FillBuffer(int count) {
        EnsureOpen();
        int offset = 0;
        int read = 0;
        if (count == 1) {
            read = source.ReadByte();
            if (read == -1) {
                throw new System.Exception();
            }
            buffer[0] = (byte)read;
            return;
        }
        do {
            read = source.Read(buffer, offset, count - offset);
            if (read == 0) {
                throw new System.Exception();
            }
            offset += read;
        } while (offset < count);
    }
    /// <summary>
    /// Decodes a little-endian base-128 integer: the low 7 bits of each byte add the next group and
    /// the high bit means another byte follows. Example: 0x96 0x01 gives 22 + (1 &lt;&lt; 7) = 150.
    /// </summary>
    internal int ReadVarLength() {
        int result = 0;
        int shift = 0;
        byte current;
        do {
            // Allows at most five bytes; a sixth continuation byte throws FormatException.
            if (shift == 35) {
                throw new System.FormatException();
            }
            current = ReadByte();
            result |= (current & 127) << shift;
            shift += 7;
        } while ((current & 128) != 0);
        return result;
    }
    public int ReadInt32() {
        if (isBufferStream) {
            return ((BufferStream)source).ReadInt32();
        }
        FillBuffer(4);
        // The stored order is shuffled: byte 0 is least significant, then byte 2, byte 1, and byte
        // 3 is most significant.
        return buffer[0] | buffer[3] << 24 | buffer[1] << 16 | buffer[2] << 8;
    }
    public uint ReadUInt32() {
        FillBuffer(4);
        // Byte 1 is least significant, then byte 0, byte 3, and byte 2 is most significant.
        return (uint)buffer[3] << 16 | buffer[1] | (uint)buffer[0] << 8 | (uint)buffer[2] << 24;
    }
    public long ReadInt64() {
        FillBuffer(8);
        byte[] bytes = buffer;
        // Low word is bytes 0, 7, 1, 2 and high word is bytes 4, 3, 6, 5, least significant first;
        // casting the low half to uint keeps its sign bit from spreading into the high half.
        return (uint)(bytes[7] << 8 | bytes[2] << 24 | bytes[0] | bytes[1] << 16) | (long)(bytes[5] << 24 | bytes[6] << 16 | bytes[4] | bytes[3] << 8) << 32;
    }
    public ulong ReadUInt64() {
        FillBuffer(8);
        byte[] bytes = buffer;
        // Low word is bytes 6, 4, 2, 5 and high word is bytes 0, 3, 1, 7, least significant first.
        return (uint)(bytes[2] << 16 | bytes[5] << 24 | bytes[4] << 8 | bytes[6]) | (ulong)(bytes[1] << 16 | bytes[0] | bytes[7] << 24 | bytes[3] << 8) << 32;
    }
    public short ReadInt16() {
        FillBuffer(2);
        byte[] bytes = buffer;
        // Big-endian: byte 0 is the high byte. ReadUInt16 uses the same order.
        return (short)(bytes[0] << 8 | bytes[1]);
    }
    public ushort ReadUInt16() {
        FillBuffer(2);
        byte[] bytes = buffer;
        return (ushort)(bytes[1] | bytes[0] << 8);
    }
    private byte[] GetScratch() {
        byte[] bytes = scratch;
        if (bytes == null) {
            scratch = bytes = new byte[16];
        }
        return bytes;
    }
    /// <summary>
    /// Reorders the four bytes into the little-endian layout BinaryReader expects (stored bytes 3,
    /// 1, 2, 0) and reads a float through the shared scratch reader.
    /// </summary>
    public float ReadFloat() {
        FillBuffer(4);
        byte[] bytes = buffer;
        byte[] ordered = GetScratch();
        ordered[1] = bytes[1];
        ordered[3] = bytes[0];
        ordered[2] = bytes[2];
        ordered[0] = bytes[3];
        return GetScratchReader(ordered).ReadSingle();
    }
    /// <summary>
    /// Rearranges the eight stored bytes into little-endian order, taking bytes 2, 5, 4, 3, 6, 1,
    /// 7, 0, before BinaryReader decodes the double.
    /// </summary>
    public double ReadDouble2() {
        FillBuffer(8);
        byte[] bytes = buffer;
        byte[] ordered = GetScratch();
        ordered[5] = bytes[1];
        ordered[2] = bytes[4];
        ordered[0] = bytes[2];
        ordered[3] = bytes[3];
        ordered[7] = bytes[0];
        ordered[4] = bytes[6];
        ordered[1] = bytes[5];
        ordered[6] = bytes[7];
        return GetScratchReader(ordered).ReadDouble();
    }
    /// <summary>
    /// Permutes the 16 stored bytes into the lo, mid, hi, flags little-endian layout that
    /// DecimalFromBytes expects.
    /// </summary>
    public decimal ReadDecimal() {
        FillBuffer(16);
        byte[] bytes = buffer;
        byte[] ordered = GetScratch();
        ordered[14] = bytes[11];
        ordered[5] = bytes[12];
        ordered[7] = bytes[9];
        ordered[6] = bytes[1];
        ordered[10] = bytes[8];
        ordered[11] = bytes[10];
        ordered[8] = bytes[3];
        ordered[0] = bytes[14];
        ordered[4] = bytes[15];
        ordered[3] = bytes[13];
        ordered[1] = bytes[2];
        ordered[2] = bytes[6];
        ordered[15] = bytes[7];
        ordered[9] = bytes[4];
        ordered[12] = bytes[0];
        ordered[13] = bytes[5];
        return DecimalFromBytes(ordered);
    }
    /// <summary>
    /// Reuses one MemoryStream and BinaryReader: it rewinds, writes all 16 scratch bytes and
    /// rewinds again, so the read starts at the bytes just arranged.
    /// </summary>
    private System.IO.BinaryReader GetScratchReader(byte[] bytes) {
        System.IO.MemoryStream stream = scratchStream;
        System.IO.BinaryReader reader = scratchReader;
        if (stream == null) {
            scratchStream = stream = new System.IO.MemoryStream(8);
            scratchReader = reader = new System.IO.BinaryReader(stream);
        } else {
            reader.BaseStream.Position = 0L;
        }
        stream.Write(bytes, 0, bytes.Length);
        stream.Position = 0L;
        return reader;
    }
}
/// <summary>
/// JSON message describing one module operation; each property maps to the camel-case name in its
/// attribute.
/// </summary>
internal sealed class ModuleSyncMessage {
    private string requestId;
    private string operationType;
    private string direction;
    private string moduleName;
    private string newModuleName;
    private string moduleType;
    private string content;
    private System.DateTime timestamp;
    private string clientId;
    private string conflictStrategy;
    private string projectId;
    /// <summary>
    /// The type field starts with a fixed value, so a message created without setting MessageType
    /// still serializes with a type.
    /// </summary>
    private string messageType = Strings.Get(-281362486);
    [Newtonsoft.Json.JsonPropertyAttribute("type")]
    public string MessageType {
        get {
            return messageType;
        }
        set {
            messageType = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("requestId")]
    public string RequestId {
        get {
            return requestId;
        }
        set {
            requestId = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("operationType")]
    public string OperationType {
        get {
            return operationType;
        }
        set {
            operationType = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("direction")]
    public string Direction {
        get {
            return direction;
        }
        set {
            direction = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("moduleName")]
    public string ModuleName {
        get {
            return moduleName;
        }
        set {
            moduleName = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("newModuleName")]
    public string NewModuleName {
        get {
            return newModuleName;
        }
        set {
            newModuleName = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("moduleType")]
    public string ModuleType {
        get {
            return moduleType;
        }
        set {
            moduleType = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("content")]
    public string Content {
        get {
            return content;
        }
        set {
            content = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("timestamp")]
    public System.DateTime Timestamp {
        get {
            return timestamp;
        }
        set {
            timestamp = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("clientId")]
    public string ClientId {
        get {
            return clientId;
        }
        set {
            clientId = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("conflictStrategy")]
    public string ConflictStrategy {
        get {
            return conflictStrategy;
        }
        set {
            conflictStrategy = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("projectId")]
    public string ProjectId {
        get {
            return projectId;
        }
        set {
            projectId = value;
        }
    }
}
internal sealed class DiagnosticsProbe {
}
/// <summary>
/// Appends timestamped lines to a UTF-8 file under the user's application-data folder; lines are
/// written under a lock and any I/O error is swallowed.
/// </summary>
internal static class LogWriter {
    private static readonly object SyncRoot;
    private static string logPath;
    private static readonly System.Diagnostics.Stopwatch Uptime;
    static LogWriter() {
        SyncRoot = new object();
        Uptime = System.Diagnostics.Stopwatch.StartNew();
        try {
            // Creates the two-level folder on first use; any failure in this block leaves logPath
            // null and turns logging off for the process.
            string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Strings.Get(-281336764), Strings.Get(-281336777));
            if (!System.IO.Directory.Exists(folder)) {
                System.IO.Directory.CreateDirectory(folder);
            }
            logPath = System.IO.Path.Combine(folder, Strings.Get(-281336774));
            InstallNullListener();
            // Trimming runs after logPath is set, because TrimLogFile returns at once while
            // logPath is null.
            TrimLogFile();
        } catch {
            logPath = null;
        }
    }
    private static void InstallNullListener() {
        try {
            // Checks for an existing NullTraceListener first, so at most one is added even if this
            // runs again.
            foreach (System.Diagnostics.TraceListener listener in System.Diagnostics.Trace.Listeners) {
                if (listener is NullTraceListener) {
                    return;
                }
            }
            System.Diagnostics.Trace.Listeners.Add(new NullTraceListener());
        } catch {
        }
    }
    private static string GetPrefix() {
        // Prefix combines the wall-clock time with milliseconds since this class was first used.
        return string.Format(Strings.Get(-281336814), System.DateTime.Now, Uptime.ElapsedMilliseconds);
    }
    private static string FormatLine(string message) {
        if (string.IsNullOrEmpty(message)) {
            // An empty or null message still produces a line with only the trimmed prefix.
            return GetPrefix().TrimEnd();
        }
        // Lines that already begin with the marker and contain the second marker text after
        // position 0 are written unchanged, without a second prefix.
        if (message.StartsWith(Strings.Get(-281335809), System.StringComparison.Ordinal) && message.IndexOf(Strings.Get(-281335833), System.StringComparison.Ordinal) > 0) {
            return message;
        }
        return GetPrefix() + message;
    }
    public static void WriteLog(string message) {
        string line = FormatLine(message);
        // The line is formatted before this check, so formatting still runs when logging is
        // disabled.
        if (logPath == null) {
            return;
        }
        // The lock serializes appends from several threads into the same file.
        lock (SyncRoot) {
            try {
                System.IO.File.AppendAllText(logPath, line + System.Environment.NewLine, System.Text.Encoding.UTF8);
            } catch {
            }
        }
    }
    /// <summary>
    /// Logs a start line and then either a completion line with elapsed ms or a failure line with
    /// the message, and rethrows the original exception.
    /// </summary>
    public static void LogTimed(string name, System.Action action) {
        WriteLog(Strings.Get(-281335809) + name + Strings.Get(-281335830));
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try {
            action();
            stopwatch.Stop();
            WriteLog(string.Format(Strings.Get(-281335843), name, stopwatch.ElapsedMilliseconds));
        } catch (System.Exception ex) {
            stopwatch.Stop();
            WriteLog(string.Format(Strings.Get(-281335900), name, ex.Message, stopwatch.ElapsedMilliseconds));
            throw;
        }
    }
    /// <summary>
    /// Same as LogTimed but swallows the exception and reports success as a bool.
    /// </summary>
    public static bool TryLogTimed(string name, System.Action action) {
        WriteLog(Strings.Get(-281335809) + name + Strings.Get(-281335830));
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try {
            action();
            stopwatch.Stop();
            WriteLog(string.Format(Strings.Get(-281335843), name, stopwatch.ElapsedMilliseconds));
            return true;
        } catch (System.Exception ex) {
            stopwatch.Stop();
            WriteLog(string.Format(Strings.Get(-281335947), name, ex.Message, stopwatch.ElapsedMilliseconds));
            return false;
        }
    }
    /// <summary>
    /// Pairs with LogElapsed or LogStopped, which stop the returned stopwatch and log its
    /// milliseconds.
    /// </summary>
    public static System.Diagnostics.Stopwatch StartTimer(string name) {
        WriteLog(Strings.Get(-281335809) + name + Strings.Get(-281335830));
        return System.Diagnostics.Stopwatch.StartNew();
    }
    public static void LogElapsed(string name, System.Diagnostics.Stopwatch stopwatch, string detail) {
        stopwatch.Stop();
        // A null detail adds no separator, so the line ends right after the elapsed time.
        string suffix = detail != null ? Strings.Get(-281335998) + detail : string.Empty;
        WriteLog(string.Format(Strings.Get(-281335992), name, stopwatch.ElapsedMilliseconds, suffix));
    }
    public static void LogStopped(string name, System.Diagnostics.Stopwatch stopwatch, string detail) {
        stopwatch.Stop();
        WriteLog(string.Format(Strings.Get(-281336035), name, stopwatch.ElapsedMilliseconds, detail));
    }
    public static void LogMessage(string message) {
        WriteLog(Strings.Get(-281336086) + message);
    }
    public static long MeasureAction(string name, System.Action action) {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        System.Exception failure = null;
        try {
            action();
        } catch (System.Exception ex) {
            failure = ex;
        }
        stopwatch.Stop();
        if (failure != null) {
            // HResult is cast to uint so error codes print as unsigned rather than negative
            // values.
            WriteLog(string.Format(Strings.Get(-281336103), new object[]{name, stopwatch.ElapsedMilliseconds, (uint)failure.HResult, failure.Message}));
        } else {
            WriteLog(string.Format(Strings.Get(-281336208), name, stopwatch.ElapsedMilliseconds));
        }
        if (failure != null) {
            throw failure;
        }
        // Returns the elapsed milliseconds only on success; on failure the exception is rethrown
        // after logging.
        return stopwatch.ElapsedMilliseconds;
    }
    private static void TrimLogFile() {
        if (logPath == null) {
            return;
        }
        try {
            System.IO.FileInfo info = new System.IO.FileInfo(logPath);
            // Files over 102400 bytes (100 KB) are deleted, or truncated to empty if deletion
            // fails, so the log starts fresh at startup.
            if (info.Exists && info.Length > 102400L) {
                try {
                    System.IO.File.Delete(logPath);
                } catch {
                    try {
                        System.IO.File.WriteAllText(logPath, string.Empty, System.Text.Encoding.UTF8);
                    } catch {
                    }
                }
            }
        } catch {
        }
    }
    /// <summary>
    /// Discards every write.
    /// </summary>
    private sealed class NullTraceListener : System.Diagnostics.TraceListener {
        public override void Write(string message) {
        }
        public override void WriteLine(string message) {
        }
    }
}
