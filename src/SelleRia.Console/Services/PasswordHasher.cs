/*
 * Derives a PBKDF2-SHA256 hash under a fresh random salt and packs the iteration count, salt and
 * hash into one string. Verification reads all three back from that string, so hashes made with
 * other iteration counts or lengths still verify.
 */
using System.Security.Cryptography;

namespace SelleRia.Console.Services;

/// <summary>
/// PBKDF2 (SHA-256) password hashes stored as "PBKDF2$iterations$salt$hash", salt and hash in Base64.
/// </summary>
public static class PasswordHasher
{
    private const int Iterations = 100000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        // With 16 salt bytes and 32 hash bytes, the Base64 parts are 24 and 44 characters long.
        return $"PBKDF2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// A hash in any other form never verifies.
    /// </summary>
    public static bool VerifyPassword(string password, string passwordHash)
    {
        var parts = passwordHash.Split('$');
        if (parts.Length != 4 || parts[0] != "PBKDF2" || !int.TryParse(parts[1], out var iterations))
            return false;

        var salt = Convert.FromBase64String(parts[2]);
        var expected = Convert.FromBase64String(parts[3]);
        // Uses the stored iteration count and the stored hash length rather than the class
        // constants.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
