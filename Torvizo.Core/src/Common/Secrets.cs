using System.Security.Cryptography;
using System.Text;

namespace Torvizo.Core.Common;

/// <summary>Reversible protection of stored passwords: AES-GCM with a random key in the user's profile.</summary>
public static class Secrets
{
    private const string Prefix = "tvz1:";
    private static readonly Lazy<byte[]> Key = new(LoadKey);

    public static string Protect(string plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(Key.Value, 16)) gcm.Encrypt(nonce, data, cipher, tag);
        return Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public static string Unprotect(string protectedText)
    {
        try
        {
            if (!protectedText.StartsWith(Prefix)) throw new FormatException();
            var raw = Convert.FromBase64String(protectedText[Prefix.Length..]);
            var plain = new byte[raw.Length - 28];
            using (var gcm = new AesGcm(Key.Value, 16)) gcm.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(28), raw.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            throw new InvalidOperationException("La password salvata non è leggibile su questo PC: inseriscila di nuovo.");
        }
    }

    private static byte[] LoadKey()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Torvizo");
        var file = Path.Combine(dir, "secrets.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(dir);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(file, key);
        return key;
    }
}
