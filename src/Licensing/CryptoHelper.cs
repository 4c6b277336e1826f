/*
 * Provides RSA signing and verification for license signatures and AES plus HMAC encryption for
 * the local state text. Signatures use SHA-256 with PKCS#1 v1.5 padding over the UTF-8 bytes of
 * the data, with keys passed as XML. Encrypt prefixes a random IV to the AES output, and
 * EncryptState adds an HMAC-SHA256 tag keyed from the hardware ID. DecryptState checks that tag
 * before decrypting and also accepts payloads without the V2 prefix, decrypting them directly.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelviTec.Licensing;

public static class CryptoHelper
{
    // Clé publique RSA-2048 (modulus + exponent) intégrée dans le binaire.
    // Permet de vérifier la signature d'une licence sans jamais embarquer la clé privée.
    public const string DefaultPublicKeyXml = "<RSAKeyValue><Modulus>uLSjg2B3zQac7Y/l4yVD2ZgespdN1NdlD7DI/TZUuxeOsOHnZ6uXn+1tX+1XAftml4oWnColZHLd9nY9rSvHfF7Xbdu/5Vb3mBQzHyszuXzZlbyWcibcRGuLPAmcSr5BI4DpRWMaMr68i8LsAq10QbmMnMXwS9JQOLoFbKgj2KjpWjw0V1nyNFnt7mDNra9h9pWcZ4+ZTx5Mv7ZQOk30gk6ytDpW43qruF3WQe+iCMDzw1dsi85I95bvotIHyi7lNBUhY8ChVUJ6Qzu2GN12+9S6dra0hS8MuZkwXs6Him8AlOKTr7JAYdo8rp5y5dRyhYmuuJjJSmz8g5ko5OcCxQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    // Génère une paire RSA-2048
    public static (string publicKeyXml, string privateKeyXml) GenerateRsaKeyPair()
    {
        using var rsa = RSA.Create(2048);
        // ToXmlString(true) includes the private parameters; ToXmlString(false) holds only modulus
        // and exponent.
        string priv = rsa.ToXmlString(true);
        string pub = rsa.ToXmlString(false);
        return (pub, priv);
    }

    // Vérifie la signature d'une donnée et la clé publique XML fournie
    public static bool VerifySignature(string data, string signatureBase64, string publicKeyXml)
    {
        // Malformed key XML, invalid Base64 and mismatched signatures all yield false instead of
        // an exception.
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            byte[] signatureBytes = Convert.FromBase64String(signatureBase64);
            return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    // Signe une donnée à l'aide de la clé privée
    public static string SignData(string data, string privateKeyXml)
    {
        // Unlike VerifySignature there is no catch here, so bad key XML throws to the caller.
        using var rsa = RSA.Create();
        rsa.FromXmlString(privateKeyXml);
        byte[] dataBytes = Encoding.UTF8.GetBytes(data);
        byte[] signatureBytes = rsa.SignData(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signatureBytes);
    }

    // Chiffre (AES) un texte en clair (Adaptateur d'état local)
    public static string Encrypt(string plainText, string hwid)
    {
        byte[] key = DeriveAesKey(hwid);
        using var aes = Aes.Create();
        aes.Key = key;
        // A fresh random IV per call makes two encryptions of the same text differ; it is written
        // first so Decrypt can read it back.
        aes.GenerateIV();
        byte[] iv = aes.IV;

        using var ms = new MemoryStream();
        ms.Write(iv, 0, iv.Length);
        // Disposing the writer and crypto stream flushes the final padded block into ms before
        // ToArray reads it.
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        using (var writer = new StreamWriter(cs, new UTF8Encoding(false)))
        {
            writer.Write(plainText);
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    // Déchiffre (AES) un texte chiffré (Adaptateur d'état local)
    public static string Decrypt(string cipherTextBase64, string hwid)
    {
        byte[] cipherBytes = Convert.FromBase64String(cipherTextBase64);
        byte[] key = DeriveAesKey(hwid);
        using var aes = Aes.Create();
        aes.Key = key;
        // The first 16 bytes are the IV that Encrypt wrote and the rest is ciphertext; input
        // shorter than 16 bytes makes Array.Copy throw.
        byte[] iv = new byte[16];
        Array.Copy(cipherBytes, 0, iv, 0, iv.Length);
        aes.IV = iv;

        using var ms = new MemoryStream();
        // Disposal completes the last block and strips padding, so a wrong key or corrupt data
        // throws at this point.
        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
        {
            cs.Write(cipherBytes, iv.Length, cipherBytes.Length - iv.Length);
        }

        string plainText = Encoding.UTF8.GetString(ms.ToArray());
        // Leading or trailing U+FEFF characters are removed from the decoded text.
        return plainText.Trim('\uFEFF');
    }

    // Clé de chiffrement AES-256
    private static byte[] DeriveAesKey(string hwid)
    {
        // The 32-byte SHA-256 digest of a constant UTF-8 text is used directly as the AES-256 key,
        // so it is the same on every call.
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(Encoding.UTF8.GetBytes("BelviTec_Static_Local_State_Key_V1"));
    }

    // Clé HMAC dédiée à l'intégrité du fichier d'état
    private static byte[] DeriveHmacKey(string hwid)
    {
        // This key mixes in the hardware ID, so a state payload produced with one ID fails the
        // HMAC check under another.
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(Encoding.UTF8.GetBytes("BelviTec_State_HMAC_V2|" + hwid));
    }

    public static string EncryptState(string plainText, string hwid)
    {
        string encryptedBase64 = Encrypt(plainText, hwid);
        byte[] encryptedBytes = Convert.FromBase64String(encryptedBase64);
        using var hmac = new HMACSHA256(DeriveHmacKey(hwid));
        // The tag covers the raw IV-plus-ciphertext bytes, not their Base64 text.
        byte[] tag = hmac.ComputeHash(encryptedBytes);
        // Base64 never contains ':', so the result splits into exactly three fields: the V2
        // marker, the tag and the encrypted data.
        return "V2:" + Convert.ToBase64String(tag) + ":" + encryptedBase64;
    }

    public static string DecryptState(string payload, string hwid)
    {
        if (string.IsNullOrWhiteSpace(payload))
            throw new CryptographicException("Payload vide.");

        if (payload.StartsWith("V2:", StringComparison.Ordinal))
        {
            var parts = payload.Split(':');
            if (parts.Length != 3) throw new CryptographicException("Format V2 invalide.");
            byte[] tag = Convert.FromBase64String(parts[1]);
            byte[] encrypted = Convert.FromBase64String(parts[2]);

            using var hmac = new HMACSHA256(DeriveHmacKey(hwid));
            byte[] expected = hmac.ComputeHash(encrypted);
            // Constant-time comparison; a mismatch throws CryptographicException rather than
            // returning, so callers must catch it.
            if (!CryptographicOperations.FixedTimeEquals(tag, expected))
                throw new CryptographicException("Intégrité de l'état local compromise (HMAC invalide).");

            return Decrypt(parts[2], hwid);
        }

        // V1 Legacy (fallback restreint parce que modifiable)
        return Decrypt(payload, hwid);
    }
}
