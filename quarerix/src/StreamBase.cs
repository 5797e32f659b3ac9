/// <summary>
/// Base of the in-memory streams (BufferStream), read through PrimitiveReader. It follows
/// System.IO.Stream with methods in place of properties: SetPosition moves the position and SetSize
/// changes the length, as BufferStream implements them; Seek takes the origin as an int
/// (0 begin, 1 current, 2 end).
/// </summary>
internal abstract class StreamBase : System.IDisposable {
    public abstract bool CanSeek();
    public abstract bool CanRead();
    public abstract bool CanWrite();
    public abstract void Flush();
    public abstract long GetLength();
    public abstract long GetCurrentPosition();
    public abstract void SetPosition(long value);
    public abstract int Read(byte[] array, int offset, int count);
    public abstract int ReadByte();
    public abstract long Seek(long offset, int seekOrigin);
    public abstract void SetSize(long value);
    public abstract void Write(byte[] array, int offset, int count);
    public abstract void WriteByte(byte value);
    protected abstract void Dispose2(bool disposing);
    public bool IsReadable() {
        return CanRead();
    }
    public long CurrentPosition() {
        return GetCurrentPosition();
    }
    public void Close() {
        Dispose2(true);
    }
    public void Dispose() {
        Close();
    }
}
