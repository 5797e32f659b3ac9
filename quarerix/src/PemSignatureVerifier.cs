/*
 * Checks signed tokens against an RSA public key read from PEM. VerifyToken base64-decodes the
 * token into a JSON envelope, checks a marker field, and decodes the payload and signature fields.
 * VerifySignature then tests an RSA-PSS SHA-256 signature over the raw payload bytes. After that
 * the payload is parsed, and one of its fields yields an inner JSON object that is returned in the
 * RequestState. Each failure becomes a RequestState with false and a message rather than an
 * exception, and each step is reported through VolumeInfo.ndn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

internal sealed class PemSignatureVerifier
{
	private RsaKeyParameters publicKey;

	public PemSignatureVerifier(string publicKeyPem)
	{
		publicKey = LoadPublicKey(publicKeyPem);
	}

	/// <summary>
	/// Accepts either a bare RSA key or a SubjectPublicKeyInfo. Any other object, a non-RSA key
	/// failing the cast, or a read error ends in a plain Exception that keeps only the inner
	/// message.
	/// </summary>
	private RsaKeyParameters LoadPublicKey(string pem)
	{
		try
		{
			using (StringReader stringReader = new StringReader(pem))
			{
				object obj = new PemReader(stringReader).ReadObject();
				if (obj is RsaKeyParameters)
				{
					return (RsaKeyParameters)obj;
				}
				if (obj is SubjectPublicKeyInfo)
				{
					return (RsaKeyParameters)PublicKeyFactory.CreateKey((SubjectPublicKeyInfo)obj);
				}
				throw new Exception(string.Format(Strings.dkd(-281443815), obj.GetType().Name));
			}
		}
		catch (Exception ex)
		{
			throw new Exception(string.Format(Strings.dkd(-281440794), ex.Message));
		}
	}

	/// <summary>
	/// Largest PSS salt for SHA-256: the modulus length in bytes, minus the 32-byte hash, minus 2;
	/// a 2048-bit key gives 256 - 32 - 2 = 222.
	/// </summary>
	private int GetMaxSaltLength(RsaKeyParameters key)
	{
		return key.Modulus.BitLength / 8 - 32 - 2;
	}

	/// <summary>
	/// Tries salt lengths in the order maximum, 32, 0 and returns true on the first that verifies;
	/// an exception in one attempt is reported, and the next length is tried.
	/// </summary>
	private bool VerifySignature(byte[] data, byte[] signature, RsaKeyParameters key)
	{
		int[] array = new int[3]
		{
			GetMaxSaltLength(key),
			32,
			0
		};
		foreach (int saltLength in array)
		{
			try
			{
				PssSigner pssSigner = new PssSigner(new RsaEngine(), new Sha256Digest(), saltLength);
				pssSigner.Init(forSigning: false, key);
				pssSigner.BlockUpdate(data, 0, data.Length);
				if (pssSigner.VerifySignature(signature))
				{
					VolumeInfo.ndn(string.Format(Strings.dkd(-281440805), saltLength));
					return true;
				}
			}
			catch (Exception ex)
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281440910), saltLength, ex.Message));
			}
		}
		return false;
	}

	internal RequestState VerifyToken(string token)
	{
		try
		{
			VolumeInfo.ndn(Strings.dkd(-281440981));
			VolumeInfo.ndn(string.Format(Strings.dkd(-281441056), token?.Length.ToString() ?? Strings.dkd(-281379135)));
			byte[] bytes;
			try
			{
				// A null token makes Convert.FromBase64String throw ArgumentNullException, which
				// is handled the same way as bad base64.
				bytes = Convert.FromBase64String(token);
				VolumeInfo.ndn(Strings.dkd(-281441077));
			}
			catch (Exception ex)
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281441148), ex.Message));
				return new RequestState(false, null, string.Format(Strings.dkd(-281441209), ex.Message));
			}
			// The envelope is parsed as a flat dictionary, and its values are compared through
			// ToString().
			string envelopeJson = Encoding.UTF8.GetString(bytes);
			VolumeInfo.ndn(string.Format(Strings.dkd(-281441238), envelopeJson.Length));
			Dictionary<string, object> envelope;
			try
			{
				envelope = JsonConvert.DeserializeObject<Dictionary<string, object>>(envelopeJson);
				VolumeInfo.ndn(string.Format(Strings.dkd(-281440285), string.Join(Strings.dkd(-281380493), envelope.Keys)));
			}
			catch (Exception ex2)
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281440364), ex2.Message));
				return new RequestState(false, null, string.Format(Strings.dkd(-281440425), ex2.Message));
			}
			// The marker field must be present and must equal its expected text exactly; a missing
			// field is reported with its own message.
			if (!envelope.ContainsKey(Strings.dkd(-281334504)) || envelope[Strings.dkd(-281334504)].ToString() != Strings.dkd(-281440450))
			{
				string text = ((!envelope.ContainsKey(Strings.dkd(-281334504))) ? Strings.dkd(-281440492) : envelope[Strings.dkd(-281334504)].ToString());
				VolumeInfo.ndn(string.Format(Strings.dkd(-281440503), text));
				return new RequestState(false, null, Strings.dkd(-281440564));
			}
			VolumeInfo.ndn(Strings.dkd(-281440601));
			byte[] payload;
			byte[] signature;
			try
			{
				payload = Convert.FromBase64String(envelope[Strings.dkd(-281440698)].ToString());
				signature = Convert.FromBase64String(envelope[Strings.dkd(-281440715)].ToString());
				VolumeInfo.ndn(string.Format(Strings.dkd(-281440731), payload.Length, signature.Length));
			}
			catch (Exception ex3)
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281441844), ex3.Message));
				return new RequestState(false, null, string.Format(Strings.dkd(-281441937), ex3.Message));
			}
			try
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281441976), publicKey.Modulus.BitLength));
				// The signature covers the payload bytes as decoded from base64, so it is checked
				// before those bytes are read as UTF-8 JSON.
				bool flag = VerifySignature(payload, signature, publicKey);
				VolumeInfo.ndn(string.Format(Strings.dkd(-281442057), flag));
				if (!flag)
				{
					return new RequestState(false, null, Strings.dkd(-281442098));
				}
			}
			catch (Exception ex4)
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281442115), ex4.Message));
				return new RequestState(false, null, string.Format(Strings.dkd(-281442190), ex4.Message));
			}
			string payloadJson = Encoding.UTF8.GetString(payload);
			Dictionary<string, object> payloadData;
			try
			{
				payloadData = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
				VolumeInfo.ndn(string.Format(Strings.dkd(-281442217), string.Join(Strings.dkd(-281380493), payloadData.Keys)));
			}
			catch (Exception ex5)
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281442290), ex5.Message));
				return new RequestState(false, null, string.Format(Strings.dkd(-281441347), ex5.Message));
			}
			// A missing field or bad base64 here is not caught locally and ends in the outer
			// catch.
			byte[] innerBytes = Convert.FromBase64String(payloadData[Strings.dkd(-281341899)].ToString());
			string innerJson = Encoding.UTF8.GetString(innerBytes);
			VolumeInfo.ndn(string.Format(Strings.dkd(-281441408), innerJson.Length));
			Dictionary<string, object> result = JsonConvert.DeserializeObject<Dictionary<string, object>>(innerJson);
			VolumeInfo.ndn(string.Format(Strings.dkd(-281441443), string.Join(Strings.dkd(-281380493), result.Keys)));
			// These three fields are optional and only reported; they do not affect success.
			if (result.ContainsKey(Strings.dkd(-281448642)))
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281441506), result[Strings.dkd(-281448642)]));
			}
			if (result.ContainsKey(Strings.dkd(-281448632)))
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281441561), result[Strings.dkd(-281448632)]));
			}
			if (result.ContainsKey(Strings.dkd(-281448638)))
			{
				VolumeInfo.ndn(string.Format(Strings.dkd(-281441588), result[Strings.dkd(-281448638)]));
			}
			VolumeInfo.ndn(Strings.dkd(-281441643));
			return new RequestState(true, result, Strings.dkd(-281442494));
		}
		catch (Exception ex6)
		{
			VolumeInfo.ndn(string.Format(Strings.dkd(-281441706), ex6.Message, ex6.StackTrace));
			return new RequestState(false, null, string.Format(Strings.dkd(-281441777), ex6.Message));
		}
	}
}
