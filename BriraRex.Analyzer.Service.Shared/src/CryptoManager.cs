/*
 * Signs API requests and protects the stored secret. HmacSHA256 gives the Base64 HMAC-SHA256 of a
 * UTF-8 message under a UTF-8 key. EncryptWithPassword derives an AES key from the password with
 * PBKDF2 and a random salt, and returns salt, IV and cipher text as one Base64 string, which
 * DecryptWithPassword takes apart again.
 */
using System.Security.Cryptography;
using System.Text;

namespace BriraRex.Analyzer.Service.Shared;

public static class CryptoManager
{
    private const int SaltSize = 16;
    private const int IvSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;

    public static string HmacSHA256(string message, string secret)
    {
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(message)));
    }

    public static string EncryptWithPassword(string plainText, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(password, salt);
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv);
        return Convert.ToBase64String([.. salt, .. iv, .. cipher]);
    }

    public static string DecryptWithPassword(string cipherText, string password)
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(password, data[..SaltSize]);
        var plain = aes.DecryptCbc(data[(SaltSize + IvSize)..], data[SaltSize..(SaltSize + IvSize)]);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
    }
}
