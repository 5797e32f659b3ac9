/*
 * Encrypts data through five CascadeCipher layers keyed from one password and salt. The
 * constructor draws each layer's key and IV in turn from one FallbackDeriveBytes object. Transform
 * runs the layers forward, alternately encrypting and decrypting, or backward with the opposite
 * steps to undo that. The static helpers pack integers in little-endian order and round sizes up
 * to multiples of four.
 */
using System.Security.Cryptography;

internal abstract class LayeredCipher
{
	private readonly SymmetricAlgorithm[] algorithms;

	/// <summary>
	/// The salt becomes the eight little-endian bytes of the long.
	/// </summary>
	public LayeredCipher(byte[] password, long salt)
		: this(password, LongToBytes(salt))
	{
	}

	public LayeredCipher(byte[] password, byte[] salt)
	{
		FallbackDeriveBytes deriveBytes = new FallbackDeriveBytes(password, salt, 1);
		SymmetricAlgorithm[] array = new SymmetricAlgorithm[5];
		// Key and then IV for layer 0, then layer 1 and so on, all taken from the same deriveBytes
		// object; the IV length is GetBlockBytes() divided by 8.
		for (int i = 0; i < 5; i++)
		{
			CascadeCipher cipher = new CascadeCipher(new SymmetricAlgorithm[] { new RijndaelCipher() });
			cipher.Key = deriveBytes.GetBytes(cipher.KeySize / 8);
			cipher.IV = deriveBytes.GetBytes(cipher.GetBlockBytes() / 8);
			array[i] = cipher;
		}
		algorithms = array;
	}

	protected static int RoundUpTo4(int value)
	{
		return (value + 3) / 4 * 4;
	}

	/// <summary>
	/// Adds 4 and rounds up to a multiple of four: 0 gives 4, 5 gives 12, and 8 gives 12.
	/// </summary>
	public static int PaddedSize(int value)
	{
		return RoundUpTo4(value + 4);
	}

	protected static byte[] LongToBytes(long value)
	{
		byte[] array = new byte[8];
		WriteLong(value, array, 0);
		return array;
	}

	protected static void WriteLong(long value, byte[] buffer, int offset)
	{
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
		buffer[offset + 4] = (byte)(value >> 32);
		buffer[offset + 5] = (byte)(value >> 40);
		buffer[offset + 6] = (byte)(value >> 48);
		buffer[offset + 7] = (byte)(value >> 56);
	}

	protected static int ReadInt(byte[] buffer, int offset)
	{
		return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
	}

	protected static void WriteInt(int value, byte[] buffer, int offset)
	{
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
	}

	protected byte[] Transform(byte[] data, bool encrypt)
	{
		int index;
		// Encryption applies layers 0 to 4 as encrypt, decrypt, encrypt, decrypt, encrypt, reusing
		// the encrypt parameter as the flag that flips after each layer.
		if (encrypt)
		{
			SymmetricAlgorithm[] array = algorithms;
			foreach (SymmetricAlgorithm symmetricAlgorithm in array)
			{
				if (encrypt)
				{
					ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor();
					try
					{
						data = cryptoTransform.TransformFinalBlock(data, 0, data.Length);
					}
					finally
					{
						if (cryptoTransform != null)
						{
							cryptoTransform.Dispose();
						}
					}
				}
				else
				{
					ICryptoTransform cryptoTransform2 = symmetricAlgorithm.CreateDecryptor();
					try
					{
						data = cryptoTransform2.TransformFinalBlock(data, 0, data.Length);
					}
					finally
					{
						if (cryptoTransform2 != null)
						{
							cryptoTransform2.Dispose();
						}
					}
				}
				encrypt = !encrypt;
			}
		}
		else
		{
			// Decryption walks from layer 4 down to layer 0, starting with decrypt, so each layer
			// undoes its forward step in reverse order; the hard-coded 4 matches the five layers
			// built in the constructor.
			index = 4;
			while (index >= 0)
			{
				SymmetricAlgorithm symmetricAlgorithm2 = algorithms[index];
				if (encrypt)
				{
					ICryptoTransform cryptoTransform3 = symmetricAlgorithm2.CreateEncryptor();
					try
					{
						data = cryptoTransform3.TransformFinalBlock(data, 0, data.Length);
					}
					finally
					{
						if (cryptoTransform3 != null)
						{
							cryptoTransform3.Dispose();
						}
					}
				}
				else
				{
					ICryptoTransform cryptoTransform4 = symmetricAlgorithm2.CreateDecryptor();
					try
					{
						data = cryptoTransform4.TransformFinalBlock(data, 0, data.Length);
					}
					finally
					{
						if (cryptoTransform4 != null)
						{
							cryptoTransform4.Dispose();
						}
					}
				}
				encrypt = !encrypt;
				index--;
			}
		}
		return data;
	}
}
