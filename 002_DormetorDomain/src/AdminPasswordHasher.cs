/*
 * Creates and checks salted PBKDF2 password hashes for admin users. Hash makes a random 16-byte
 * salt and derives a 32-byte key, then stores both as Base64 together with the iteration count.
 * Verify re-derives the key with the stored salt and count and compares the bytes.
 */
using System.Security.Cryptography;

namespace Dormetor.Domain;

public sealed class AdminPasswordHash
{
    public string Hash { get; }
    public string Salt { get; }
    public int Iterations { get; }

    public AdminPasswordHash(string hash, string salt, int iterations)
    {
        Hash = hash;
        Salt = salt;
        Iterations = iterations;
    }
}

public static class AdminPasswordHasher
{
    private const int SaltSizeBytes = 16;
    private const int HashSizeBytes = 32;
    public const int DefaultIterations = 210_000;

    public static AdminPasswordHash Hash(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("Password cannot be empty.", nameof(password));
        }

        var salt = new byte[SaltSizeBytes];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(salt);
        }

        var saltBase64 = Convert.ToBase64String(salt);
        var hash = Derive(password, salt, DefaultIterations);
        return new AdminPasswordHash(Convert.ToBase64String(hash), saltBase64, DefaultIterations);
    }

    public static bool Verify(string password, AdminPasswordHash stored)
    {
        if (string.IsNullOrEmpty(password))
        {
            return false;
        }

        var salt = Convert.FromBase64String(stored.Salt);
        var expectedHash = Convert.FromBase64String(stored.Hash);
        // This uses the stored count, so changing DefaultIterations leaves old hashes verifiable,
        // while changing HashSizeBytes makes them fail the length check below.
        var actualHash = Derive(password, salt, stored.Iterations);

        if (actualHash.Length != expectedHash.Length)
        {
            return false;
        }

        // Every byte difference is accumulated with no early exit, so the loop's running time
        // doesn't depend on where the first mismatch sits.
        var diff = 0;
        for (var i = 0; i < actualHash.Length; i++)
        {
            diff |= actualHash[i] ^ expectedHash[i];
        }
        return diff == 0;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, iterations);
        return kdf.GetBytes(HashSizeBytes);
    }
}
