using System.Security.Cryptography;
using System.Text;

namespace TeldaTec;

/// <summary>
/// Seals and opens on-disk lesson cache values behind one C# surface,
/// using the Windows Data Protection API (DPAPI) for the current user.
/// </summary>
public static class CacheProtector
{
    /// <summary>
    /// Mixed into every DPAPI operation so the ciphertexts are bound to
    /// this application's entropy.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("Dalsavik.LessonCache.v1");

    /// <summary>
    /// The shared chunk codec backed by DPAPI.
    /// </summary>
    public static IProtectedChunkCodec ChunkCodec { get; } = new DpapiProtectedChunkCodec();

    /// <summary>
    /// Output can be opened only by the same Windows user with the same entropy bytes.
    /// </summary>
    public static byte[] Protect(byte[] plaintext)
        => ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Throws CryptographicException when the data was sealed under another user or other entropy.
    /// </summary>
    public static byte[] Unprotect(byte[] ciphertext)
        => ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// DPAPI-backed implementation of the cache codec. The working copy of
    /// the input is zeroed after each operation.
    /// </summary>
    private sealed class DpapiProtectedChunkCodec : IProtectedChunkCodec
    {
        public byte[] Protect(ReadOnlySpan<byte> plaintext)
        {
            // Copies the span into an array because ProtectedData takes arrays, not spans.
            byte[] material = plaintext.ToArray();
            try
            {
                return CacheProtector.Protect(material);
            }
            finally
            {
                // Wipes the copy even when Protect throws, so plaintext does not linger on the
                // heap.
                CryptographicOperations.ZeroMemory(material);
            }
        }

        public byte[] Unprotect(ReadOnlySpan<byte> ciphertext)
        {
            // The copy is zeroed afterwards; the returned plaintext is the caller's to clear.
            byte[] material = ciphertext.ToArray();
            try
            {
                return CacheProtector.Unprotect(material);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(material);
            }
        }
    }
}
