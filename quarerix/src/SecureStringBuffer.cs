/*
 * Holds bytes inside a SecureString, one char per byte, with each byte stored as its value plus
 * one so that no stored char is zero. Each read copies the whole string into unmanaged memory,
 * takes one char, then zeroes and frees that memory; writes past the end pad the gap with encoded
 * zero bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal sealed class SecureStringBuffer : IByteStream, IDisposable
{
    private SecureString buffer = new SecureString();

    public int GetLength()
    {
        return buffer.Length;
    }

    public IByteStream CreateEmpty()
    {
        return new SecureStringBuffer();
    }

    public void ReadByteAt(int index, out byte value)
    {
        if (index < 0 || index >= GetLength())
        {
            throw new ArgumentOutOfRangeException();
        }
        IntPtr pointer = IntPtr.Zero;
        char c = '\0';
        try
        {
            pointer = Marshal.SecureStringToGlobalAllocUnicode(buffer);
            // Each char takes two bytes in the unmanaged Unicode copy, so index 3 is read at
            // offset 6.
            c = (char)Marshal.ReadInt16(pointer, index * 2);
            value = Decode(c, index);
        }
        finally
        {
            VolatileHelper.ReadVolatile(ref c);
            if (pointer != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    public void WriteByteAt(int index, ref byte value)
    {
        int length = buffer.Length;
        while (true)
        {
            if (length > index)
            {
                buffer.SetAt(index, Encode(value, index));
                break;
            }
            if (length == index)
            {
                buffer.AppendChar(Encode(value, length));
                break;
            }
            // Writing index 5 into a 3-byte buffer appends encoded zeros at 3 and 4, then the
            // value at 5.
            buffer.AppendChar(Encode((byte)0, length));
            length++;
        }
    }

    private static char Encode(byte value, int index)
    {
        return (char)(value + 1);
    }

    private static byte Decode(char value, int index)
    {
        return (byte)(value - 1);
    }

    public void Clear()
    {
        buffer.Clear();
    }

    public void Dispose()
    {
        buffer.Dispose();
        buffer = null;
    }
}
