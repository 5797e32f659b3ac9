/*
 * Wraps the input stream in a cipher stream. The cipher's modulus is built from the salt bytes
 * followed by the decoded key bytes, and its exponent is fixed at 65537. One cache object is
 * shared by every stream this method returns.
 */
using System;
using System.IO;

internal static class CipherStreams
{
    private static readonly CipherBlock publicExponent = CipherBlock.bgs(65537uL);
    private static readonly EntryCache entryCache = new EntryCache();

    public static Stream CreateCipherStream(Stream input, byte[] salt, string encodedKey)
    {
        byte[] myPassword = Convert.FromBase64String(encodedKey);
        // The salt comes first. A 4-byte salt and 128 decoded key bytes give a 132-byte buffer
        // whose first 4 bytes are the salt.
        byte[] buffer = new byte[salt.Length + myPassword.Length];
        Buffer.BlockCopy(salt, 0, buffer, 0, salt.Length);
        Buffer.BlockCopy(myPassword, 0, buffer, salt.Length, myPassword.Length);
        CipherBlock modulus = new CipherBlock(1, buffer);
        CipherConfig keyConfig = new CipherConfig(false, modulus, publicExponent);
        ue cipher = new ue(new jg(false, keyConfig, false));
        CacheConfig cacheConfig = new CacheConfig();
        cacheConfig.bfj(cipher.__n91c09cf15e2e79dc0c40e841());
        return new db(new xu(input, cipher), cacheConfig, entryCache, false);
    }
}
