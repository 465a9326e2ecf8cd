/*
 * Encrypts, decrypts and hashes strings. Encrypt turns either a caller's password or the built-in
 * key made once in the static constructor into a 32-byte AES key with PBKDF2. It encrypts under a
 * new random IV and returns "cipher;iv" as two Base64 parts. Decrypt splits that text at the ';'
 * and needs the same password, or none for the built-in key, to rebuild the key and reverse the
 * process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalriVel.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Default key shared by Encrypt and Decrypt when no password is passed, so text encrypted
    /// without a password can be decrypted without one.
    /// </summary>
    static byte[] _ourKey;

    /// <summary>
    /// Assembles a fixed password character by character from the table below and derives _ourKey
    /// from it once, before any member of the class runs.
    /// </summary>
    static StringExtensions()
    {
        char[] passwordChars = new char[] { 'P', 'L', 'A', 'C', 'E', 'H', 'L', 'D' };
        int[] indexes = new int[] { 1, 8 };
        indexes[0]++;
        indexes[1]--;

        const int c_passwordLength = 32;

        _ourKey = CreateKey(
            new string(new char[] { passwordChars[indexes[0]], passwordChars[indexes[0] - 1],
                passwordChars[indexes[0] - 2], (char)(passwordChars[indexes[0]] + 4), (char)(passwordChars[indexes[1]] + 2),
                passwordChars[passwordChars.Length - 1], passwordChars[0], (char)(passwordChars[indexes[0] + 5] + 2),
                passwordChars[3], passwordChars[indexes[0] * 2], (char)(passwordChars[indexes[1]] + 2),
                passwordChars[indexes[1] - 2], passwordChars[indexes[1] - 1], (char)(passwordChars[4] - 26) }),
            c_passwordLength);
    }

    /// <summary>
    /// Uses PBKDF2 with 300 iterations and a constant salt, so the same password always gives the
    /// same key bytes; Decrypt depends on this to rebuild the key Encrypt used.
    /// </summary>
    static byte[] CreateKey(string password, int keyBytes = 32)
    {
        byte[] salt = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
        const int Iterations = 300;
        var keyGenerator = new Rfc2898DeriveBytes(password, salt, Iterations);
        return keyGenerator.GetBytes(keyBytes);
    }

    /// <summary>
    /// Writes the text as UTF-8 through a CryptoStream into memory using the Aes defaults (CBC,
    /// PKCS7), so the output is the byte count rounded up to the next 16-byte block: 5 bytes become
    /// 16 and 16 become 32. Null or empty text throws ArgumentNullException.
    /// </summary>
    private static byte[] AesEncryptStringToBytes(string plainText, byte[] key, byte[] iv)
    {
        // Check arguments.
        if (plainText == null || plainText.Length <= 0)
            throw new ArgumentNullException("plainText");
        if (key == null || key.Length == 0)
            throw new ArgumentNullException("key");
        if (iv == null || iv.Length == 0)
            throw new ArgumentNullException("iv");
        byte[] encrypted;

        // Create an Aes object
        // with the specified key and IV.
        using (Aes aesAlg = Aes.Create())
        {
            aesAlg.Key = key;
            aesAlg.IV = iv;

            // Create the streams used for encryption.
            using (MemoryStream msEncrypt = new())
            {
                // Create an encryptor to perform the stream transform.
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                {
                    using (CryptoStream csEncrypt = new(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }
                }
                // The array is taken only after the CryptoStream's using block has disposed it,
                // because disposing writes the final padded block.
                encrypted = msEncrypt.ToArray();
            }
        }

        // Return the encrypted bytes from the memory stream.
        return encrypted;
    }

    /// <summary>
    /// Aes.Create supplies a random IV, which is appended after ';' because Decrypt needs it; the
    /// key is never included. A 16-byte IV appears as 24 Base64 characters.
    /// </summary>
    public static string Encrypt(this string clearValue, string encryptionKey = null)
    {
        using Aes rijAlg = Aes.Create();
        rijAlg.Key = encryptionKey == null ? _ourKey : CreateKey(encryptionKey);
        return Convert.ToBase64String(AesEncryptStringToBytes(clearValue, rijAlg.Key, rijAlg.IV)) + ";" + Convert.ToBase64String(rijAlg.IV);
    }

    /// <summary>
    /// Reads the whole decrypted stream back as UTF-8 text; a wrong key or altered cipher text can
    /// fail the padding check and throw while reading.
    /// </summary>
    private static string AesDecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
    {
        string plaintext = null;

        // Check arguments.
        if (cipherText == null || cipherText.Length == 0)
            throw new ArgumentNullException("cipherText");
        if (key == null || key.Length == 0)
            throw new ArgumentNullException("key");
        if (iv == null || iv.Length == 0)
            throw new ArgumentNullException("iv");


        // Create a Aes object
        // with the specified key and IV.
        using (Aes aesAlg = Aes.Create())
        {
            aesAlg.Key = key;
            aesAlg.IV = iv;

            // Create the streams used for decryption.
            using MemoryStream msDecrypt = new(cipherText);

            // Create a decrytor to perform the stream transform.
            using ICryptoTransform decryptor = aesAlg.CreateDecryptor();

            using CryptoStream csDecrypt = new(msDecrypt, decryptor, CryptoStreamMode.Read);
            using StreamReader srDecrypt = new(csDecrypt);

            // Read the decrypted bytes from the decrypting stream
            // and place them in a string.
            plaintext = srDecrypt.ReadToEnd();
        }

        return plaintext;
    }

    /// <summary>
    /// Base64 never contains ';', so the first ';' is the separator; without one, IndexOf returns
    /// -1 and the slice [..-1] throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Decrypt(this string encryptedValue, string encryptionKey = null)
    {
        // Must match the password given to Encrypt; null selects _ourKey.
        byte[] key = encryptionKey == null ? _ourKey : CreateKey(encryptionKey);
        string ivBase64 = encryptedValue[(encryptedValue.IndexOf(';') + 1)..];
        encryptedValue = encryptedValue[..encryptedValue.IndexOf(';')];
        byte[] ivBytes = Convert.FromBase64String(ivBase64);
        return AesDecryptStringFromBytes(Convert.FromBase64String(encryptedValue), key, ivBytes);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex characters; null input
    /// throws.
    /// </summary>
    public static string GetHash(this string input)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
    }
}
