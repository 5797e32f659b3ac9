/*
 * Computes SHA-1 digests incrementally. Bytes arrive through UpdateByte or UpdateBytes and are
 * packed four at a time into big-endian words. Every sixteenth word triggers ProcessBlock, which
 * folds the 64-byte block into five running hash values. ComputeHash pads the message, writes the
 * 20-byte digest and resets the state, so one instance can hash many messages in turn. Clone and
 * CopyFrom copy a partial state so two messages can continue from the same prefix.
 */
using System;

internal sealed class Sha1Hasher
{
	/// <summary>
	/// Holds up to three bytes of an incomplete word between calls, and _wordBufferOffset counts
	/// them.
	/// </summary>
	private byte[] _wordBuffer;

	private int _wordBufferOffset;

	/// <summary>
	/// Counts the message bytes fed in, which PadMessage turns into the length field.
	/// </summary>
	private long _byteCount;

	private uint _h1;

	private uint _h2;

	private uint _h3;

	private uint _h4;

	private uint _h5;

	/// <summary>
	/// Words 0-15 hold the current block, and 16-79 are the expanded schedule rebuilt in each
	/// ProcessBlock.
	/// </summary>
	private uint[] _words = new uint[80];

	private int _wordOffset;

	public Sha1Hasher()
	{
		_wordBuffer = new byte[4];
		Reset();
	}

	public Sha1Hasher(Sha1Hasher other)
	{
		CopyState(other);
	}

	public void UpdateByte(byte b)
	{
		_wordBuffer[_wordBufferOffset++] = b;
		if (_wordBufferOffset == _wordBuffer.Length)
		{
			UpdateWord(_wordBuffer, 0);
			_wordBufferOffset = 0;
		}
		_byteCount++;
	}

	public void UpdateBytes(byte[] data, int offset, int length)
	{
		// A negative length is treated as zero, so nothing is read.
		length = Math.Max(0, length);
		int i = 0;
		// First tops up a partly filled word buffer, so that the later loop can read whole words
		// straight from data.
		if (_wordBufferOffset != 0)
		{
			while (i < length)
			{
				_wordBuffer[_wordBufferOffset++] = data[offset + i++];
				if (_wordBufferOffset == 4)
				{
					UpdateWord(_wordBuffer, 0);
					_wordBufferOffset = 0;
					break;
				}
			}
		}
		// Rounds the remaining count down to a multiple of 4. Example: with 1 byte buffered and
		// length 10, the first loop takes 3 bytes (i = 3), limit = (7 & -4) + 3 = 7, one word is
		// read directly and the last 3 bytes go to the buffer.
		int limit = ((length - i) & -4) + i;
		while (i < limit)
		{
			UpdateWord(data, offset + i);
			i += 4;
		}
		while (i < length)
		{
			_wordBuffer[_wordBufferOffset++] = data[offset + i++];
		}
		// Counted once here because UpdateWord never touches _byteCount.
		_byteCount += length;
	}

	public void PadMessage()
	{
		// Captured before padding, because UpdateByte keeps incrementing _byteCount while the 128
		// marker byte and the zero bytes are added.
		long bitLength = _byteCount << 3;
		UpdateByte(128);
		while (_wordBufferOffset != 0)
		{
			UpdateByte(0);
		}
		AppendLength(bitLength);
		ProcessBlock();
	}

	public int GetBlockSize()
	{
		return 64;
	}

	private void CopyState(Sha1Hasher t)
	{
		_wordBuffer = new byte[t._wordBuffer.Length];
		Buffer.BlockCopy(t._wordBuffer, 0, _wordBuffer, 0, t._wordBuffer.Length);
		_wordBufferOffset = t._wordBufferOffset;
		_byteCount = t._byteCount;
		_h1 = t._h1;
		_h2 = t._h2;
		_h3 = t._h3;
		_h4 = t._h4;
		_h5 = t._h5;
		Array.Copy(t._words, 0, _words, 0, t._words.Length);
		_wordOffset = t._wordOffset;
	}

	public int GetHashSize()
	{
		return 20;
	}

	public void UpdateWord(byte[] buf, int offset)
	{
		_words[_wordOffset++] = ReadUInt32BigEndian(buf, offset);
		if (_wordOffset == 16)
		{
			ProcessBlock();
		}
	}

	public void AppendLength(long w)
	{
		// Words 14 and 15 must be free for the 64-bit length. If padding already reached word 15,
		// that block is processed first and the length goes into a fresh zeroed block.
		if (_wordOffset > 14)
		{
			ProcessBlock();
		}
		_words[14] = (uint)(w >> 32);
		_words[15] = (uint)w;
	}

	public int ComputeHash(byte[] output, int offset)
	{
		PadMessage();
		WriteUInt32BigEndian(_h1, output, offset);
		WriteUInt32BigEndian(_h2, output, offset + 4);
		WriteUInt32BigEndian(_h3, output, offset + 8);
		WriteUInt32BigEndian(_h4, output, offset + 12);
		WriteUInt32BigEndian(_h5, output, offset + 16);
		// Resets after writing, so the next update starts a new message. Output needs 20 bytes
		// from offset.
		Reset();
		return 20;
	}

	public void Reset()
	{
		_byteCount = 0L;
		_wordBufferOffset = 0;
		Array.Clear(_wordBuffer, 0, _wordBuffer.Length);
		_h1 = 1732584193u;
		_h2 = 4023233417u;
		_h3 = 2562383102u;
		_h4 = 271733878u;
		_h5 = 3285377520u;
		_wordOffset = 0;
		Array.Clear(_words, 0, _words.Length);
	}

	private static uint Choose(uint x, uint y, uint z)
	{
		return (x & y) | (~x & z);
	}

	private static uint Parity(uint x, uint y, uint z)
	{
		return x ^ y ^ z;
	}

	private static uint Majority(uint x, uint y, uint z)
	{
		return (x & y) | (x & z) | (y & z);
	}

	private void ProcessBlock()
	{
		// Expands the 16 block words to 80, where each new word is the XOR of four earlier words
		// rotated left by one bit.
		for (int i = 16; i < 80; i++)
		{
			uint t = _words[i - 3] ^ _words[i - 8] ^ _words[i - 14] ^ _words[i - 16];
			_words[i] = (t << 1) | (t >> 31);
		}
		uint a = _h1;
		uint b = _h2;
		uint c = _h3;
		uint d = _h4;
		uint e = _h5;
		int idx = 0;
		// Each loop unrolls five steps, so four passes give 20 steps per round and four rounds
		// cover all 80 words. Instead of shifting registers, the roles of a to e rotate through
		// the five statements, and the 30-bit rotation is applied in place.
		for (int j = 0; j < 4; j++)
		{
			e += ((a << 5) | (a >> 27)) + Choose(b, c, d) + _words[idx++] + 1518500249u;
			b = (b << 30) | (b >> 2);
			d += ((e << 5) | (e >> 27)) + Choose(a, b, c) + _words[idx++] + 1518500249u;
			a = (a << 30) | (a >> 2);
			c += ((d << 5) | (d >> 27)) + Choose(e, a, b) + _words[idx++] + 1518500249u;
			e = (e << 30) | (e >> 2);
			b += ((c << 5) | (c >> 27)) + Choose(d, e, a) + _words[idx++] + 1518500249u;
			d = (d << 30) | (d >> 2);
			a += ((b << 5) | (b >> 27)) + Choose(c, d, e) + _words[idx++] + 1518500249u;
			c = (c << 30) | (c >> 2);
		}
		for (int k = 0; k < 4; k++)
		{
			e += ((a << 5) | (a >> 27)) + Parity(b, c, d) + _words[idx++] + 1859775393u;
			b = (b << 30) | (b >> 2);
			d += ((e << 5) | (e >> 27)) + Parity(a, b, c) + _words[idx++] + 1859775393u;
			a = (a << 30) | (a >> 2);
			c += ((d << 5) | (d >> 27)) + Parity(e, a, b) + _words[idx++] + 1859775393u;
			e = (e << 30) | (e >> 2);
			b += ((c << 5) | (c >> 27)) + Parity(d, e, a) + _words[idx++] + 1859775393u;
			d = (d << 30) | (d >> 2);
			a += ((b << 5) | (b >> 27)) + Parity(c, d, e) + _words[idx++] + 1859775393u;
			c = (c << 30) | (c >> 2);
		}
		for (int l = 0; l < 4; l++)
		{
			e += ((a << 5) | (a >> 27)) + Majority(b, c, d) + _words[idx++] + 2400959708u;
			b = (b << 30) | (b >> 2);
			d += ((e << 5) | (e >> 27)) + Majority(a, b, c) + _words[idx++] + 2400959708u;
			a = (a << 30) | (a >> 2);
			c += ((d << 5) | (d >> 27)) + Majority(e, a, b) + _words[idx++] + 2400959708u;
			e = (e << 30) | (e >> 2);
			b += ((c << 5) | (c >> 27)) + Majority(d, e, a) + _words[idx++] + 2400959708u;
			d = (d << 30) | (d >> 2);
			a += ((b << 5) | (b >> 27)) + Majority(c, d, e) + _words[idx++] + 2400959708u;
			c = (c << 30) | (c >> 2);
		}
		for (int m = 0; m < 4; m++)
		{
			e += ((a << 5) | (a >> 27)) + Parity(b, c, d) + _words[idx++] + 3395469782u;
			b = (b << 30) | (b >> 2);
			d += ((e << 5) | (e >> 27)) + Parity(a, b, c) + _words[idx++] + 3395469782u;
			a = (a << 30) | (a >> 2);
			c += ((d << 5) | (d >> 27)) + Parity(e, a, b) + _words[idx++] + 3395469782u;
			e = (e << 30) | (e >> 2);
			b += ((c << 5) | (c >> 27)) + Parity(d, e, a) + _words[idx++] + 3395469782u;
			d = (d << 30) | (d >> 2);
			a += ((b << 5) | (b >> 27)) + Parity(c, d, e) + _words[idx++] + 3395469782u;
			c = (c << 30) | (c >> 2);
		}
		_h1 += a;
		_h2 += b;
		_h3 += c;
		_h4 += d;
		_h5 += e;
		_wordOffset = 0;
		// Zeroing is required because padding leaves the words between the last data word and word
		// 14 unwritten, and they must read as zero.
		Array.Clear(_words, 0, 16);
	}

	private static void WriteUInt32BigEndian(uint v, byte[] dst, int dstOffset)
	{
		dst[dstOffset] = (byte)(v >> 24);
		dst[dstOffset + 1] = (byte)(v >> 16);
		dst[dstOffset + 2] = (byte)(v >> 8);
		dst[dstOffset + 3] = (byte)v;
	}

	private static uint ReadUInt32BigEndian(byte[] src, int srcOffset)
	{
		return ((uint)src[srcOffset] << 24) | ((uint)src[srcOffset + 1] << 16) | ((uint)src[srcOffset + 2] << 8) | src[srcOffset + 3];
	}

	public Sha1Hasher Clone()
	{
		return new Sha1Hasher(this);
	}

	public void CopyFrom(Sha1Hasher t)
	{
		CopyState(t);
	}
}
