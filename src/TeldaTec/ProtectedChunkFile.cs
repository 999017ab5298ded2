/*
 * Stores a body as an eight-byte magic header followed by encrypted frames, so a partial download
 * can be checked, trimmed and resumed. Reset creates a file that holds only the header, and
 * AppendFrame adds one frame per plaintext chunk. RepairAndGetPlaintextLength decrypts each frame
 * in order, cuts the file at the first frame that fails, and returns the count of verified
 * plaintext bytes. CopyPlaintextAsync decrypts the whole file into another stream, throws on any
 * bad frame, and returns a SHA-256 of the plaintext it wrote.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TeldaTec;

// The on-disk file is encrypted chunk by chunk as it is appended. Each frame
// records both lengths so an interrupted append can be detected, trimmed, and
// never becomes part of the trusted file on the next resume.
public static class ProtectedChunkFile
{
	private const int HeaderSize = 8;
	/// <summary>
	/// A frame header holds the plaintext length in bytes 0–3 and the ciphertext length in bytes
	/// 4–7, both as little-endian Int32. The ciphertext follows it directly. For example, a
	/// 300-byte chunk that the codec turns into 340 bytes takes 348 bytes on disk.
	/// </summary>
	private const int FrameHeaderSize = 8;
	/// <summary>
	/// Frame headers with a length outside these bounds, or with a length of zero or below, are
	/// treated as damage and never as data.
	/// </summary>
	private const int MaxPlaintextChunk = 1024 * 1024;
	private const int MaxCiphertextChunk = 2 * 1024 * 1024;
	private static readonly byte[] Magic = "VLRPART2"u8.ToArray();

	public static bool HasFormat(string path)
	{
		// A file shorter than the header cannot hold the magic, so it is reported as foreign
		// without being opened.
		if (!File.Exists(path) || new FileInfo(path).Length < HeaderSize)
		{
			return false;
		}

		Span<byte> header = stackalloc byte[HeaderSize];
		using var stream = File.OpenRead(path);
		return stream.Read(header) == HeaderSize && header.SequenceEqual(Magic);
	}

	public static void Reset(string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
		stream.Write(Magic);
		stream.Flush(flushToDisk: true);
	}

	public static long RepairAndGetPlaintextLength(string path, IProtectedChunkCodec codec)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// A missing or empty file becomes a fresh header-only file, and the resume offset is zero.
		if (!File.Exists(path) || new FileInfo(path).Length == 0)
		{
			Reset(path);
			return 0;
		}

		using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
		Span<byte> header = stackalloc byte[HeaderSize];
		if (stream.Read(header) != HeaderSize || !header.SequenceEqual(Magic))
		{
			// The handle has to be closed first. Reset opens the path for writing, and this
			// ReadWrite handle only shares Read, so opening it again would fail.
			stream.Dispose();
			Reset(path);
			return 0;
		}

		long totalLength = 0;
		// This is the end offset of the last fully verified frame. It starts just past the header,
		// so a file with no good frames is cut back to only the header.
		long lastGood = HeaderSize;
		Span<byte> frameHeader = stackalloc byte[FrameHeaderSize];
		while (stream.Position < stream.Length)
		{
			long frameStart = stream.Position;
			if (stream.Read(frameHeader) != FrameHeaderSize)
			{
				break;
			}

			int plainLength = BinaryPrimitives.ReadInt32LittleEndian(frameHeader[..4]);
			int cipherLength = BinaryPrimitives.ReadInt32LittleEndian(frameHeader[4..]);
			// The last condition catches a ciphertext that was cut short. For example, if a header
			// claims 500 bytes but only 92 remain, the loop stops and the frame is dropped.
			if (plainLength <= 0 || plainLength > MaxPlaintextChunk ||
				cipherLength <= 0 || cipherLength > MaxCiphertextChunk ||
				stream.Length - stream.Position < cipherLength)
			{
				break;
			}

			byte[] ciphertext = new byte[cipherLength];
			stream.ReadExactly(ciphertext);
			try
			{
				// The chunk is decrypted only to prove it is intact, and the plaintext is zeroed
				// at once. Only CryptographicException counts as damage here, so other exceptions
				// from the codec propagate.
				byte[] plaintext = codec.Unprotect(ciphertext);
				try
				{
					if (plaintext.Length != plainLength)
					{
						break;
					}
				}
				finally
				{
					CryptographicOperations.ZeroMemory(plaintext);
				}
			}
			catch (CryptographicException)
			{
				break;
			}

			totalLength = checked(totalLength + plainLength);
			lastGood = stream.Position;
			// The loop stops if the position did not move past the frame start.
			if (lastGood <= frameStart)
			{
				break;
			}
		}

		// The file is trimmed back to the last good frame, so the next append starts on a frame
		// boundary. The returned total then matches the bytes still on disk.
		if (lastGood != stream.Length)
		{
			stream.SetLength(lastGood);
			stream.Flush(flushToDisk: true);
		}

		return totalLength;
	}

	public static void AppendFrame(FileStream destination, ReadOnlySpan<byte> plaintext, IProtectedChunkCodec codec)
	{
		// An empty or oversized chunk is rejected before anything is written.
		if (plaintext.IsEmpty || plaintext.Length > MaxPlaintextChunk)
		{
			throw new ArgumentOutOfRangeException(nameof(plaintext));
		}

		byte[] ciphertext = codec.Protect(plaintext);
		try
		{
			if (ciphertext.Length == 0 || ciphertext.Length > MaxCiphertextChunk)
			{
				throw new CryptographicException("Protected lesson chunk has an invalid size.");
			}

			Span<byte> frameHeader = stackalloc byte[FrameHeaderSize];
			BinaryPrimitives.WriteInt32LittleEndian(frameHeader[..4], plaintext.Length);
			BinaryPrimitives.WriteInt32LittleEndian(frameHeader[4..], ciphertext.Length);
			// No flush happens here, so the caller decides when the frame becomes durable. If the
			// process stops between the two writes, the next repair removes the partial frame.
			destination.Write(frameHeader);
			destination.Write(ciphertext);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(ciphertext);
		}
	}

	public static async Task<(long Length, string Hash)> CopyPlaintextAsync(
		string path,
		Stream destination,
		IProtectedChunkCodec codec,
		CancellationToken cancellationToken = default)
	{
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
		var header = new byte[HeaderSize];
		// A file shorter than the header makes ReadExactlyAsync throw EndOfStreamException.
		await source.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
		if (!header.AsSpan().SequenceEqual(Magic))
		{
			throw new InvalidDataException("Protected lesson file header is invalid.");
		}

		long length = 0;
		var frameHeader = new byte[FrameHeaderSize];
		while (source.Position < source.Length)
		{
			// Unlike the repair pass, a truncated or invalid frame here throws instead of ending
			// the copy. So a file must already be complete and intact to be copied.
			await source.ReadExactlyAsync(frameHeader, cancellationToken).ConfigureAwait(false);
			int plainLength = BinaryPrimitives.ReadInt32LittleEndian(frameHeader.AsSpan(0, 4));
			int cipherLength = BinaryPrimitives.ReadInt32LittleEndian(frameHeader.AsSpan(4, 4));
			if (plainLength <= 0 || plainLength > MaxPlaintextChunk ||
				cipherLength <= 0 || cipherLength > MaxCiphertextChunk)
			{
				throw new InvalidDataException("Protected lesson frame is invalid.");
			}

			var ciphertext = new byte[cipherLength];
			await source.ReadExactlyAsync(ciphertext, cancellationToken).ConfigureAwait(false);
			byte[] plaintext = codec.Unprotect(ciphertext);
			try
			{
				if (plaintext.Length != plainLength)
				{
					throw new InvalidDataException("Protected lesson frame length is invalid.");
				}

				hash.AppendData(plaintext);
				await destination.WriteAsync(plaintext, cancellationToken).ConfigureAwait(false);
				length = checked(length + plaintext.Length);
			}
			finally
			{
				CryptographicOperations.ZeroMemory(plaintext);
				CryptographicOperations.ZeroMemory(ciphertext);
			}
		}

		// The hash covers the decrypted bytes only, never the header or the ciphertext. It is
		// returned as lowercase hexadecimal.
		return (length, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
	}
}
