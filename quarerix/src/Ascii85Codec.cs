/*
 * Decodes Ascii85 text to bytes: Decode reads each five characters as a base-85 number, and
 * WriteGroup emits it as four big-endian bytes, with 'z' standing for a zero group and a shortened
 * final group.
 */
using System;
using System.IO;

internal static class Ascii85Codec
{
	private static readonly uint[] Powers = new uint[5] { 52200625u, 614125u, 7225u, 85u, 1u };

	public static byte[] Decode(string text)
	{
		if (text == null)
		{
			throw new Exception();
		}
		int count;
		uint value;
		MemoryStream memoryStream = new MemoryStream(text.Length * 4 / 5);
		try
		{
			count = 0;
			value = 0u;
			string source = text;
			for (int i = 0; i < source.Length; i++)
			{
				char c = source[i];
				// 'z' counts only at a group boundary, where value is still 0, so it writes four
				// zero bytes; inside a group it reaches the range check and throws.
				if (c == 'z' && count == 0)
				{
					WriteGroup(memoryStream, value);
					continue;
				}
				if (c < '!' || c > 'u')
				{
					throw new Exception();
				}
				// Checked arithmetic makes a group whose value exceeds uint.MaxValue throw
				// OverflowException instead of wrapping.
				value = checked(value + (uint)((long)Powers[count] * (c - 33)));
				if (++count == 5)
				{
					WriteGroup(memoryStream, value);
					count = 0;
					value = 0u;
				}
			}
			// A single leftover character cannot encode a byte, so it is rejected.
			if (count == 1)
			{
				throw new Exception();
			}
			// Missing places are padded with 'u' (digit 84), and only count - 1 bytes are kept;
			// count 3 gives skip 2, so two bytes are written.
			if (count > 1)
			{
				for (int j = count; j < 5; j++)
				{
					checked
					{
						value += 84 * Powers[j];
					}
				}
				WriteGroup(memoryStream, value, 5 - count);
			}
			return memoryStream.ToArray();
		}
		finally
		{
			((IDisposable)memoryStream)?.Dispose();
		}
	}

	private static void WriteGroup(Stream output, uint value, int skip = 0)
	{
		output.WriteByte((byte)(value >> 24));
		if (skip == 3)
		{
			return;
		}
		output.WriteByte((byte)(value >> 16));
		if (skip == 2)
		{
			return;
		}
		output.WriteByte((byte)(value >> 8));
		if (skip != 1)
		{
			output.WriteByte((byte)value);
		}
	}
}
