/*
 * Implements the StreamBase read, write and seek members over one byte array. origin, position,
 * length and capacity are all absolute indexes into buffer, and the public length and position are
 * reported relative to origin. Only the capacity constructor makes the stream expandable. The
 * constructors that take a caller's array write into that array in place and throw once a write
 * needs more than its capacity. Disposing only clears the open and write flags, so GetBuffer and
 * ToArray still work afterwards.
 */
using System;
using System.IO;

internal sealed class BufferStream : StreamBase, IDisposable
{
	private byte[] buffer;
	/// <summary>
	/// Index in buffer that counts as stream position 0; it is nonzero only through the index/count
	/// constructors.
	/// </summary>
	private int origin;
	private int position;
	private int length;
	private int capacity;
	private bool expandable;
	private bool writable;
	private bool isOpen;
	private bool disposed;
	public BufferStream()
		: this(0)
	{
	}

	public BufferStream(int initialCapacity)
	{
		if (initialCapacity < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		buffer = new byte[initialCapacity];
		capacity = initialCapacity;
		expandable = true;
		writable = true;
		origin = 0;
		isOpen = true;
	}

	public BufferStream(byte[] data)
		: this(data, true)
	{
	}

	public BufferStream(byte[] data, bool canWrite)
	{
		if (data == null)
		{
			throw new ArgumentNullException();
		}
		buffer = data;
		int num = (capacity = data.Length);
		length = num;
		writable = canWrite;
		origin = 0;
		isOpen = true;
	}

	public BufferStream(byte[] data, int index, int count)
		: this(data, index, count, true)
	{
	}

	/// <summary>
	/// Exposes data[index .. index+count) as the stream, with length and capacity both ending at
	/// index + count; index 4 and count 10 give origin 4, length 14 and a GetLength of 10.
	/// </summary>
	public BufferStream(byte[] data, int index, int count, bool canWrite)
	{
		if (data == null)
		{
			throw new ArgumentNullException();
		}
		if (index < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (count < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (data.Length - index < count)
		{
			throw new ArgumentException();
		}
		buffer = data;
		origin = (position = index);
		int num = (capacity = index + count);
		length = num;
		writable = canWrite;
		expandable = false;
		isOpen = true;
	}

	public override bool CanSeek()
	{
		return isOpen;
	}

	public override bool CanRead()
	{
		return isOpen;
	}

	public override bool CanWrite()
	{
		return writable;
	}

	protected override void Dispose2(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				isOpen = false;
				writable = false;
				expandable = false;
			}
			disposed = true;
		}
	}

	/// <summary>
	/// Grows to the largest of value, 256 and twice the current capacity, and returns true only
	/// when a new zero-filled array was allocated, which lets callers skip clearing; capacity 300
	/// with value 301 gives 600, and capacity 0 with value 10 gives 256.
	/// </summary>
	private bool EnsureCapacity(int value)
	{
		if (value < 0)
		{
			throw new IOException();
		}
		if (value > capacity)
		{
			int num = value;
			if (num < 256)
			{
				num = 256;
			}
			if (num < capacity * 2)
			{
				num = capacity * 2;
			}
			SetCapacity(num);
			return true;
		}
		return false;
	}

	public override void Flush()
	{
	}

	internal byte[] GetBuffer()
	{
		return buffer;
	}

	/// <summary>
	/// Both outputs are absolute indexes, origin and the end of data, not a start and a count.
	/// </summary>
	internal void GetBounds(out int start, out int end)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		start = origin;
		end = length;
	}

	internal int GetPosition()
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		return position;
	}

	/// <summary>
	/// Skips up to count bytes without copying them and never passes length; it returns the number
	/// skipped, which is 0 for a negative count or a position already past length.
	/// </summary>
	public int Advance(int count)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		int num = length - position;
		if (num > count)
		{
			num = count;
		}
		if (num < 0)
		{
			num = 0;
		}
		position += num;
		return num;
	}

	public int RemainingCapacity()
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		return capacity - origin;
	}

	/// <summary>
	/// Copies only buffer[0..length) into the new array, so everything past length starts zeroed; a
	/// value of 0 leaves buffer null.
	/// </summary>
	public void SetCapacity(int value)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (value != capacity)
		{
			if (!expandable)
			{
				throw new Exception();
			}
			if (value < length)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (value > 0)
			{
				byte[] dst = new byte[value];
				if (length > 0)
				{
					Buffer.BlockCopy(buffer, 0, dst, 0, length);
				}
				buffer = dst;
			}
			else
			{
				buffer = null;
			}
			capacity = value;
		}
	}

	public override long GetLength()
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		return length - origin;
	}

	public override long GetCurrentPosition()
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		return position - origin;
	}

	public override void SetPosition(long value)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (value < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (value > int.MaxValue)
		{
			throw new ArgumentOutOfRangeException();
		}
		// Only the position moves; length is unchanged, so later reads still stop at the old end.
		position = origin + (int)value;
	}

	/// <summary>
	/// Copies at most length - position bytes, byte by byte for eight or fewer and through
	/// Buffer.BlockCopy above that; returns 0 once position is at or past length.
	/// </summary>
	public override int Read(byte[] array, int offset, int count)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (array == null)
		{
			throw new ArgumentNullException();
		}
		if (offset < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (count < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (array.Length - offset < count)
		{
			throw new ArgumentException();
		}
		int num = length - position;
		if (num > count)
		{
			num = count;
		}
		if (num <= 0)
		{
			return 0;
		}
		if (num <= 8)
		{
			int num2 = num;
			while (--num2 >= 0)
			{
				array[offset + num2] = buffer[position + num2];
			}
		}
		else
		{
			Buffer.BlockCopy(buffer, position, array, offset, num);
		}
		position += num;
		return num;
	}

	public override int ReadByte()
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (position >= length)
		{
			return -1;
		}
		return buffer[position++];
	}

	/// <summary>
	/// seekOrigin 0, 1 and 2 mean begin, current and end. The return value is the absolute index,
	/// which differs from GetCurrentPosition when origin is nonzero. Seeking past length is
	/// allowed, and a later write zero-fills the gap.
	/// </summary>
	public override long Seek(long offset, int seekOrigin)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (offset > int.MaxValue)
		{
			throw new ArgumentOutOfRangeException();
		}
		switch (seekOrigin)
		{
		case 0:
			if (offset < 0)
			{
				throw new IOException();
			}
			position = origin + (int)offset;
			break;
		case 1:
			if (offset + position < origin)
			{
				throw new IOException();
			}
			position += (int)offset;
			break;
		case 2:
			if (length + offset < origin)
			{
				throw new IOException();
			}
			position = length + (int)offset;
			break;
		default:
			throw new ArgumentException();
		}
		return position;
	}

	/// <summary>
	/// Length is set relative to origin. Growing clears the newly exposed bytes unless
	/// EnsureCapacity has just allocated a fresh array, and shrinking pulls position back: with
	/// origin 0 and position 7, SetSize(4) leaves both length and position at 4.
	/// </summary>
	public override void SetSize(long value)
	{
		if (!writable)
		{
			throw new Exception();
		}
		if (value > int.MaxValue)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (value < 0 || value > 2147483647 - origin)
		{
			throw new ArgumentOutOfRangeException();
		}
		int num = origin + (int)value;
		bool flag = EnsureCapacity(num);
		if (!flag && num > length)
		{
			Array.Clear(buffer, length, num - length);
		}
		length = num;
		if (position > num)
		{
			position = num;
		}
	}

	public byte[] ToArray()
	{
		byte[] array = new byte[length - origin];
		Buffer.BlockCopy(buffer, origin, array, 0, length - origin);
		return array;
	}

	public override void Write(byte[] array, int offset, int count)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (!writable)
		{
			throw new Exception();
		}
		if (array == null)
		{
			throw new ArgumentNullException();
		}
		if (offset < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (count < 0)
		{
			throw new ArgumentOutOfRangeException();
		}
		if (array.Length - offset < count)
		{
			throw new ArgumentException();
		}
		// A negative sum here means position + count overflowed int.
		int num = position + count;
		if (num < 0)
		{
			throw new IOException();
		}
		if (num > length)
		{
			// A gap exists only after seeking past length, and it is zeroed so that bytes left
			// behind by an earlier, longer length do not reappear; a fresh array from
			// EnsureCapacity is already zero.
			bool mustZero = position > length;
			if (num > capacity && EnsureCapacity(num))
			{
				mustZero = false;
			}
			if (mustZero)
			{
				Array.Clear(buffer, length, num - length);
			}
			length = num;
		}
		if (count <= 8)
		{
			int num3 = count;
			while (--num3 >= 0)
			{
				buffer[position + num3] = array[offset + num3];
			}
		}
		else
		{
			Buffer.BlockCopy(array, offset, buffer, position, count);
		}
		position = num;
	}

	public override void WriteByte(byte value)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (!writable)
		{
			throw new Exception();
		}
		if (position >= length)
		{
			int num = position + 1;
			bool mustZero = position > length;
			if (num >= capacity && EnsureCapacity(num))
			{
				mustZero = false;
			}
			if (mustZero)
			{
				Array.Clear(buffer, length, position - length);
			}
			length = num;
		}
		buffer[position++] = value;
	}

	public void WriteTo(Stream stream)
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		if (stream == null)
		{
			throw new ArgumentNullException();
		}
		stream.Write(buffer, origin, length - origin);
	}

	internal int ReadInt32()
	{
		if (!isOpen)
		{
			throw new Exception();
		}
		// Position moves past the four bytes before the bounds check, so a short read leaves
		// position at length and then throws.
		int num = (position += 4);
		int num2 = num;
		if (num2 > length)
		{
			position = length;
			throw new Exception();
		}
		// Bytes b0 b1 b2 b3 combine as b0 | b2<<8 | b1<<16 | b3<<24, so 01 02 03 04 reads as
		// 0x04020301.
		return buffer[num2 - 1] << 24 | (buffer[num2 - 2] << 8) | (buffer[num2 - 3] << 16) | buffer[num2 - 4];
	}
}
