using System.Security.Cryptography;
using System.Text;

namespace OrionIntegration.Services;

/// <summary>
/// Encrypts the passwords that the configuration file stores with AES; each value carries its own
/// random IV in front of the cipher text, all in Base64.
/// </summary>
public static class PasswordProtector
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("OrionIntegration.PasswordProtector"));

    public static string Encrypt(string value)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public static string Decrypt(string value)
    {
        var data = Convert.FromBase64String(value);
        using var aes = Aes.Create();
        aes.Key = Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
