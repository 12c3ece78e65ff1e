/*
 * Encrypts an XElement into AES bytes and decrypts such bytes back into an XElement. The key and
 * IV come from SetKey and SetIv, which must be called first; until both are set, Encrypt and
 * Decrypt throw InvalidOperationException. Each direction streams through a write-mode
 * CryptoStream into a MemoryStream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class AesCipher {
    public static byte[] Encrypt(XElement element) {
        if (EncryptionKey == null || EncryptionIV == null)
            throw new InvalidOperationException("Missing data encryption key.");

        using var algorithm = Aes.Create();
        // Aes.Create defaults to CBC with PKCS7 padding. The key must be 16, 24 or 32 bytes and
        // the IV 16 bytes, or this call throws.
        using var encryptor = algorithm.CreateEncryptor(EncryptionKey(), EncryptionIV());
        using var outputStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write);

        element.Save(cryptoStream);

        // Writes the padded last block; without it the output would miss its final block.
        cryptoStream.FlushFinalBlock();
        outputStream.Position = 0;
        return outputStream.ToArray();
    } //Encrypt

    public static XElement Decrypt(byte[] bytes) {
        if (EncryptionKey == null || EncryptionIV == null)
            throw new InvalidOperationException("Missing data encryption key.");

        using var algorithm = Aes.Create();
        using var decryptor = algorithm.CreateDecryptor(EncryptionKey(), EncryptionIV());
        using var outputStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(outputStream, decryptor, CryptoStreamMode.Write);

        cryptoStream.Write(bytes);

        // Strips the padding and releases the last plaintext block before XElement.Load reads the
        // stream. A wrong key or damaged bytes make this throw.
        cryptoStream.FlushFinalBlock();
        outputStream.Position = 0;
        return XElement.Load(outputStream);
    } //Decrypt

    private static Func<byte[]> EncryptionKey { get; set; }
    private static Func<byte[]> EncryptionIV { get; set; }

    internal static void SetKey(byte[] encryptionKey) {
        // The lambda holds the caller's array itself, so later changes to that array change the
        // key used.
        EncryptionKey = () => encryptionKey;
    }

    internal static void SetIv(byte[] iv) {
        EncryptionIV = () => iv;
    }
} //AesCipher
