using System.Security.Cryptography;
using System.Text;

namespace SongeetUtils
{
    // The apps' encrypted `request` field: AES-128-CBC, PKCS7 padding, base64 cipher text.
    public static class CryptoJs
    {
        public static string key = "SongeetRequest16";
        public static string iv = "SongeetVector016";

        public static string Decrypt(string cipherText, string key, string iv)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), Encoding.UTF8.GetBytes(iv)));
        }
    }

    // The stored form of an employee's password: AES-128-CBC with the key as IV, base64.
    public static class Crypto
    {
        public static string GetLoginKey()
        {
            return "SongeetLoginKey1";
        }

        public static string Encrypt(string text, string key)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.Key));
        }
    }
}
