internal sealed partial class MemoryBuffer : IByteStream, System.IDisposable {
    private System.Collections.Generic.List<byte> data = new System.Collections.Generic.List<byte>();
    public int Length {
        get {
            return data.Count;
        }
    }
    public void Clear() {
        data.Clear();
    }
    public IByteStream CreateNew() {
        return new MemoryBuffer();
    }
    /// <summary>
    /// After Dispose, data is null, so any further call on this buffer throws.
    /// </summary>
    public void Dispose() {
        Clear();
        data = null;
    }
    /// <summary>
    /// The stored byte is decoded with its index, so a value read back must be decoded at the same
    /// index it was written to.
    /// </summary>
    public void ReadByteAt(int index, out byte value) {
        value = DecodeByte(data[index], index);
    }
    /// <summary>
    /// Writing past the end pads the gap with encoded zero bytes. For example, writing index 3 into
    /// an empty buffer stores encoded zeros at 0 to 2, then the value at 3. Each byte is encoded
    /// with its own index.
    /// </summary>
    public void WriteByteAt(int index, ref byte value) {
        int count = data.Count;
        while (true) {
            if (count > index) {
                data[index] = EncodeByte(value, index);
                return;
            }
            if (count == index) {
                data.Add(EncodeByte(value, count));
                return;
            }
            data.Add(EncodeByte(0, count));
            count++;
        }
    }
}
