using System;
using System.Security.Cryptography;

public static class GuidUtils
{
	/// <summary>
	/// Random 16 bytes with the version and variant bits forced for a random (version 4) GUID.
	/// </summary>
	public static Guid NewStrongGuid()
	{
		RNGCryptoServiceProvider rNGCryptoServiceProvider = new RNGCryptoServiceProvider();
		byte[] array = new byte[16];
		rNGCryptoServiceProvider.GetBytes(array);
		// Guid's byte-array constructor stores the version field little-endian, so the version
		// nibble sits in the high half of byte 7.
		array[7] = (byte)((array[7] | 0x40) & 0x4F);
		array[8] = (byte)((array[8] | 0x80) & 0xBF);
		return new Guid(array);
	}
}
