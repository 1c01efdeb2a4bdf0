using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

/// <summary>
/// Stream that XORs data with an AES keystream generated per 16-byte block. The file starts with a
/// 16-byte magic header and a 16-byte IV, so user position 0 is underlying byte 32.
/// </summary>
public class SimpleCryptoStream : Stream
{
	// WARNING -- NO HOMEMADE CRYPTO ALGOS ON REAL DATA

	private static byte[] EncryptedFileMagicHeader = new byte[16] {   0x03, 0x27, 0x65, 0x30,    0xCB, 0x00, 0x4D, 0x0C,    0x01, 0xFE, 0xFA, 0xC0,    0x6E, 0x1E, 0x38, 0x64   };

	const int EncryptedFileMagicHeaderLength = 16;
	
	// Chunk size in bytes when Writing using this class. Larger number = fewer calls to the underlying function but
	// more intermediate allocated memory. Choose wisely.
	private const int WriteChunkLengthBytes = 1024;

	// DO NOT CHANGE this value, as it will cause all files to become inconsistant.
	// When adding IV prefix to the stream, use this many bytes.
	private const int IVBlockLengthBytes = 16;
	
	// DO NOT CHANGE this value, as it will cause all files to become inconsistant.
	// Length of the magic header plus the IV block that precede the readable/writable data.
	private const int HeaderBlockLengthBytes = 32;

	// DO NOT CHANGE this value, as it will cause all files to become inconsistant.
	// Number of keystream bytes produced by each encrypted block.
	private const int EncryptBlockLengthBytes = 16;

	private const int  KeySizeBytes = 32;

	// Keep a reusable buffer for all writes, because who cares about thread safety, right?
	private static byte[] writeChunk = new byte[WriteChunkLengthBytes];
	
	private readonly Stream underlying;

	/// <summary>
	/// User-stream offset of the block currently cached in encryptBlockOutput; always a multiple of
	/// 16.
	/// </summary>
	private long encryptBlockStartOffset;
	private byte[] encryptBlockInput = new byte[EncryptBlockLengthBytes];
	private byte[] encryptBlockOutput = new byte[EncryptBlockLengthBytes];

	private AesManaged aes;
	private ICryptoTransform aesTransform;

	
	/// <summary>
	/// Only the first 16 bytes are compared; if the file is shorter, the unread bytes stay zero.
	/// </summary>
	public static bool FileIsEncrypted(string path)
	{
		using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
		{
			byte[] checkMagicHeader = new byte[EncryptedFileMagicHeader.Length];
			fileStream.Read(checkMagicHeader, 0, EncryptedFileMagicHeader.Length);

			return ArraysAreEquivalent(checkMagicHeader, EncryptedFileMagicHeader);
		}
	}

	/// <summary>
	/// Two nulls count as equal, a single null does not; otherwise length and every byte must
	/// match.
	/// </summary>
	private static bool ArraysAreEquivalent(byte[] a, byte[] b)
	{
		if (a == null && b == null)
		{
			return true;
		}
		
		if (a == null || b == null)
		{
			return false;
		}
		
		if (a.Length != b.Length)
		{
			return false;
		}
		
		for (int i = 0; i < a.Length; i++)
		{
			if (a[i] != b[i])
			{
				return false;
			}
		}

		return true;
	}

	public SimpleCryptoStream (FileStream underlying)
	{
		this.underlying = underlying;

		// To allow seeking, each block of the stream is XORed with the encryption of its block number.

		aes = new AesManaged();
		// ECB without padding turns exactly one 16-byte counter block into keystream, so any block
		// can be rebuilt on its own and the stream stays seekable.
		aes.Mode = CipherMode.ECB;
		aes.Padding = PaddingMode.None;
		aes.KeySize = 256;
		// Replace with the real key.
		aes.Key = new byte[KeySizeBytes];
		aes.BlockSize = 128; // bits

		// An empty file gets a new header and IV. Otherwise the header must match, and the stored
		// IV is read back.
		if (underlying.Length == 0)
		{
			// First time opening this file
			// Generate and write an IV block
			aes.GenerateIV();

			// The header layout assumes exactly 16 IV bytes; any other size would shift every data
			// offset.
			if (aes.IV.Length != IVBlockLengthBytes)
			{
				throw new System.InvalidProgramException("Expected IV length " + IVBlockLengthBytes + "; got " + aes.IV.Length);
			}

			this.underlying.Write(EncryptedFileMagicHeader, 0, EncryptedFileMagicHeader.Length);
			this.underlying.Write (aes.IV, 0, IVBlockLengthBytes);
		}
		else
		{
			// Subsequent reads (== file has been written before)
			// Read and use the IV block

			// First, check the MagicHeader
			byte[] observedMagicHeader = new byte[EncryptedFileMagicHeader.Length];
			this.underlying.Read(observedMagicHeader, 0, EncryptedFileMagicHeader.Length);
			if (!ArraysAreEquivalent(observedMagicHeader, EncryptedFileMagicHeader))
			{
				throw new FileLoadException(@"Invalid file - wrong header", underlying.Name);
			}

			// Second, read the IV block.
			byte[] readIV = new byte[IVBlockLengthBytes];
			this.underlying.Read(readIV, 0, IVBlockLengthBytes);
			aes.IV = readIV;
		}

		encryptBlockStartOffset = 0;

		// Establish the transform
		aesTransform = aes.CreateEncryptor();

		// Put the first block in
		PopulateWithCryptoStream(0);
	}

	public override void Flush ()
	{
		underlying.Flush();
	}

	public override int Read (byte[] buffer, int offset, int count)
	{
		// Captured before reading, because the read advances Position and the keystream must match
		// where the bytes came from.
		long beginInCryptoStream = Position;
		int bytesRead = underlying.Read (buffer, offset, count);

		// Also XOR the values Read from the CryptoStream to undo the encryption.
		XorWithCryptoStream(buffer, offset, beginInCryptoStream, bytesRead);

		return bytesRead;
	}
	
	public override long Seek(long offset, System.IO.SeekOrigin origin)
	{
		// The header block is not user-addressable
		// Output streams don't count the header block
		switch (origin)
		{
			case SeekOrigin.Begin:
				// Begin offsets skip the 32-byte header. Seek(10, Begin) moves the underlying
				// stream to 42 and returns 10.
				offset += HeaderBlockLengthBytes;
				break;
			case SeekOrigin.Current:
				// Underlying stream's seek counts the header block
				break;
			case SeekOrigin.End:
				throw new NotSupportedException("Not supported: seeking from end");
		}

		// This needs to be set such that some Position == 0, corresponding to the first valid (non-IV/header) byte of readable /writable data
		// underlying.Position contains this number, with an added HeaderBlockLengthBytes.
		return underlying.Seek(offset, origin) - HeaderBlockLengthBytes;
	}
	
	public override void SetLength (long value)
	{
		// The header stays outside the user-visible length.
		underlying.SetLength (value + HeaderBlockLengthBytes);
	}
	
	public override void Write (byte[] buffer, int offset, int count)
	{
		// We need to avoid writing on the same buffer.

		int offsetInBuffer = 0;
		while (count > 0) {
			int lengthToCopy = count < WriteChunkLengthBytes ? count : WriteChunkLengthBytes;
			// Data is XORed in a scratch copy so the caller's buffer is never altered. A 2500-byte
			// write goes out as 1024, 1024 and 452. Position is read per chunk after the previous
			// chunk has advanced it.
			Array.Copy(buffer, offset + offsetInBuffer, writeChunk, 0,  lengthToCopy);
			XorWithCryptoStream (writeChunk, 0, Position, lengthToCopy);
			underlying.Write(writeChunk, 0, lengthToCopy);
			offsetInBuffer += lengthToCopy;
			count -= lengthToCopy;
		}		
	}

	public override bool CanRead {
		get {
			return underlying.CanRead;
		}
	}
	
	public override bool CanSeek {
		get {
			return underlying.CanSeek;
		}
	}
	
	public override bool CanWrite {
		get {
			return underlying.CanWrite;
		}
	}
	
	public override long Length {
		get {
			return underlying.Length - HeaderBlockLengthBytes;
		}
	}
	
	public override long Position {
		get {
			return underlying.Position - HeaderBlockLengthBytes;
		}
		set {
			underlying.Position = value + HeaderBlockLengthBytes;
		}
	}

	protected override void Dispose (bool disposing)
	{
		base.Dispose (disposing);
		if (disposing)
		{
			aesTransform.Dispose();
			aes.Dispose();
			underlying.Dispose();
		}
	}

	private void XorWithCryptoStream(byte[] buffer, long offsetIntoBuffer, long offsetIntoCryptoStream, int length)
	{
		long beginOffset = offsetIntoBuffer;
		long endOffset = offsetIntoBuffer + length;

		long atOffsetInCryptoStream = offsetIntoCryptoStream;
		
		for (long i = beginOffset; i < endOffset; i++)
		{
			// Index into the cached block; out of range means another block is needed. Offset 37
			// gives block 2, start 32, index 5.
			long encryptBlockOffset = atOffsetInCryptoStream - encryptBlockStartOffset;
			
			// If this byte would be encrypted with a different block, generate a new encryption block
			if (encryptBlockOffset < 0 || encryptBlockOffset >= EncryptBlockLengthBytes)
			{
				long blockNumber = atOffsetInCryptoStream / EncryptBlockLengthBytes;
				encryptBlockStartOffset = blockNumber * EncryptBlockLengthBytes;
				
				PopulateWithCryptoStream(blockNumber);

				encryptBlockOffset = atOffsetInCryptoStream - encryptBlockStartOffset;
			}
			
			buffer[i] = (byte) (buffer[i] ^ encryptBlockOutput[encryptBlockOffset]);

			atOffsetInCryptoStream++;
		}
	}

	/// <summary>
	/// The block number fills bytes 0-7 little-endian. Bytes 8-15 are never written and stay zero.
	/// </summary>
	private void PopulateWithCryptoStream(long blockNumber)
	{
		// Copy bits of block number into encryptBlockInput
		encryptBlockInput[0] = (byte) (blockNumber & 0xFF);
		
		for (int i = 1; i < sizeof(long); i++)
		{
			blockNumber >>= 8;
			encryptBlockInput[i] = (byte) (blockNumber & 0xFF);
		}
		
		// Create encryption block
		aesTransform.TransformBlock(encryptBlockInput, 0, EncryptBlockLengthBytes, encryptBlockOutput, 0);
	}
}
