/*
 * Computes the SHA-256 digest of a byte array and returns it as 64 lowercase hex characters.
 */
using System.Security.Cryptography;

namespace PatcherLib.ZSync;

public static class BlockHasher
{
    public static string CalculateHash(byte[] data)
    {
        var hash = SHA256.HashData(data);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
