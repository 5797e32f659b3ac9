/// <summary>
/// A byte store addressed by index (MemoryBuffer, SecureStringBuffer). Writing past the end pads
/// the gap with zero bytes.
/// </summary>
internal interface IByteStream {
    void ReadByteAt(int index, out byte value);
    void WriteByteAt(int index, ref byte value);
    void Clear();
}
