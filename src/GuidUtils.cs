using System;
using System.Security.Cryptography;

/// <summary>
/// Builds a GUID from cryptographic random bytes, then forces the version nibble to 4 and the top
/// variant bits to 10, as for an RFC 4122 version 4 UUID.
/// </summary>
public static class GuidUtils
{
	public static Guid NewStrongGuid()
	{
		RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
		byte[] randomBytes = new byte[16];
		rng.GetBytes(randomBytes);
		randomBytes[7] = (byte)((randomBytes[7] | 0x40) & 0x4F);
		randomBytes[8] = (byte)((randomBytes[8] | 0x80) & 0xBF);
		return new Guid(randomBytes);
	}
}
