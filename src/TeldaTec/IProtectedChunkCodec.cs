namespace TeldaTec;

/// <summary>
/// Seals and opens one chunk of cached lesson data; ProtectedChunkFile frames its output.
/// </summary>
public interface IProtectedChunkCodec
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);

    /// <summary>
    /// Throws CryptographicException when the chunk was not sealed by this codec.
    /// </summary>
    byte[] Unprotect(ReadOnlySpan<byte> ciphertext);
}
