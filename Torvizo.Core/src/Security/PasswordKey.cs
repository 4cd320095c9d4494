using System.Security.Cryptography;

namespace Torvizo.Core.Security;

/// <summary>Chiave AES-256 da PBKDF2-SHA256 e un sale per lavoro; Check riconosce una password errata.</summary>
public static class PasswordKey
{
    private const int Iterations = 600_000;
    private sealed record Cached(string Salt, string Password, byte[] Key);
    /// <summary>
    /// This holds only the last salt and password pair, and volatile lets other threads see a
    /// complete record.
    /// </summary>
    private static volatile Cached? _last;

    public static string NewSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>L'ultima resta in memoria: il calcolo è lento di proposito.</summary>
    public static byte[] Derive(string password, string salt)
    {
        // Callers get the cached array itself, so they must not clear or change it.
        if (_last is { } c && c.Salt == salt && c.Password == password) return c.Key;
        var key = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), Iterations, HashAlgorithmName.SHA256, 32);
        _last = new Cached(salt, password, key);
        return key;
    }

    /// <summary>
    /// This is an HMAC of a fixed label under the derived key, encoded as Base64. Unlock compares
    /// it in fixed time to tell a wrong password.
    /// </summary>
    public static string Check(byte[] key) => Convert.ToBase64String(HMACSHA256.HashData(key, "torvizo-password-check"u8));

    public static byte[] Unlock(string? password, string salt, string check)
    {
        if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Serve la password");
        var key = Derive(password, salt);
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(Check(key)), Convert.FromBase64String(check)))
            throw new InvalidOperationException("Password errata");
        return key;
    }
}
