/*
 * Checks that a signed JSON envelope next to the assembly is authentic and that it names the
 * SHA-256 of a second file in the same folder. The envelope's rawPayload is verified with RSA and
 * SHA-256 against a public key embedded in code. The payload is then parsed, and its hash field is
 * compared with the hash computed from the second file. Every failure surfaces as
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

internal static class ManifestVerifier
{
    internal static void VerifyManifest()
    {
        try
        {
            // The assembly's folder is used, falling back to the AppDomain base directory when the
            // location yields no folder; trailing slashes are trimmed before combining.
            string baseDir = (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
            string signaturePath = Path.Combine(baseDir, "\u0062\u0069\u006e\u002f\u0072\u0065\u006c\u0065\u0061\u0073\u0065\u002f\u006c\u0069\u0063\u0065\u006e\u0073\u0065\u002e\u006a\u0073\u006f\u006e");
            string publicKeyPath = Path.Combine(baseDir, "\u0062\u0069\u006e\u002f\u0072\u0065\u006c\u0065\u0061\u0073\u0065\u002f\u0070\u0075\u0062\u006c\u0069\u0063\u002e\u006b\u0065\u0079");
            if (!File.Exists(signaturePath))
            {
                throw new InvalidOperationException("插件授权文件不存在。");
            }
            if (!File.Exists(publicKeyPath))
            {
                throw new InvalidOperationException("插件公钥文件不存在。");
            }

            ParseSignedEnvelope(signaturePath, out string rawPayload, out string signature);
            // The signature is checked over the exact payload text before it is parsed, so the
            // JSON read below is the text that was signed.
            bool verified = VerifyRsaSha256(rawPayload, signature);
            if (!verified)
            {
                throw new InvalidOperationException("插件授权文件校验失败。");
            }

            JObject payload = JObject.Parse(rawPayload);
            string authorizedSha256 = payload["本文件SHA256"]?.ToString();
            if (string.IsNullOrEmpty(authorizedSha256))
            {
                throw new InvalidOperationException("插件授权文件缺少 本文件SHA256。");
            }

            // The hash is taken over the file at publicKeyPath, while the signature check uses the
            // key embedded in VerifyRsaSha256; the comparison ignores letter case.
            string actualSha256 = ComputeCodeFileSha256(publicKeyPath);
            if (!string.Equals(authorizedSha256, actualSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "插件授权文件与当前代码不匹配。授权 SHA256: " + authorizedSha256 +
                    "，当前计算 SHA256: " + actualSha256);
            }
        }
        catch (InvalidOperationException)
        {
            // Errors raised above pass through unchanged, while any other exception is wrapped
            // with a prefixed message and kept as the inner exception.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(Strings.dkd(-281356283) + ex.Message, ex);
        }
    }

    private static void ParseSignedEnvelope(string path, out string rawPayload, out string signature)
    {
        string json = File.ReadAllText(path, Encoding.UTF8);
        JObject envelope = JObject.Parse(json);
        rawPayload = envelope["rawPayload"]?.ToString();
        signature = envelope["signature"]?.ToString();
        // A missing or empty field gives an invalid-format error instead of a null reaching the
        // verifier.
        if (string.IsNullOrEmpty(rawPayload) || string.IsNullOrEmpty(signature))
        {
            throw new InvalidOperationException("插件授权文件格式无效。");
        }
    }

    private static bool VerifyRsaSha256(string rawPayload, string signatureBase64)
    {
        try
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString("<RSAKeyValue><Modulus>gnrYnPGKhy2Z4Jz4swgUPH9vRpZsnNjwuKV38bAGC8BuiP/96jHu9ahcST43JeYof30gnllgOaI+BBqhwO9rVuhIpC0+uxzZfLW/zm03CTyVv181bIKotbzb8cUlqyq4OIfIa69Xdlw7TDxBa0Eaa5CG+adDUTefOLjtMWMEQN4c05lvsUlyYPbR/YkPZHilMarQ3BsIm5uaImLbCx92CPziRlc3kFotD6NlW7k6gcTT4zeaUd1eJBBHy5EMoD4lslCiRXpvTedBSvxDxwol5jUQ/CZRNMCkR7mFFBzK19AyA/TXyMmPYitP4izVrUcggsFwP/EqFTTPURX1J7P0FQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            byte[] data = Encoding.UTF8.GetBytes(rawPayload);
            // The signature is stored as Base64; a malformed string throws here and is reported as
            // a signature failure.
            byte[] signatureBytes = Convert.FromBase64String(signatureBase64);
            return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("插件授权签名校验失败: " + ex.Message, ex);
        }
    }

    private static string ComputeCodeFileSha256(string path)
    {
        using (SHA256 sha256 = SHA256.Create())
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan))
        {
            // Gives 64 lowercase hex characters without dashes, the form compared above.
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
