/*
 * Implements the two cryptographic steps of the password exchange. A stored password is checked by
 * deriving PBKDF2-HMAC-SHA256 again from the stored salt and comparing the results in fixed time.
 * A typed password travels as an envelope. Seal puts the server nonce and a newline in front of
 * it, encrypts the result with a random AES-GCM key and wraps that key with RSA-OAEP-SHA256.
 * TryOpenEnvelope reverses this with the private key and accepts the password only when the sealed
 * nonce equals the one expected. NewKeyPair, NewNonce and NewSalt supply the fresh random
 * material.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace belvarex.GmPass;

/// <summary>
/// GmPass's two crypto concerns.
///
/// *At rest*: the server keeps a salt and a PBKDF2-HMAC-SHA256 hash per account,
/// never the password.
///
/// *In transit*: a fresh AES-GCM key per packet seals the typed password, the key
/// rides RSA-OAEP-SHA256, and every attempt opens under a fresh server nonce. The
/// client gets the public half in the challenge and nothing else secret.
/// </summary>
public static class GmPassCrypto
{
    /// <summary>
    /// Changing Pbkdf2Iterations or HashBytes stops every hash stored under the old values from
    /// verifying, because Verify derives again with the current constants.
    /// </summary>
    public const int Pbkdf2Iterations = 100000;
    public const int SaltBytes = 16;
    public const int HashBytes = 32;
    /// <summary>
    /// NonceBytes sizes the server nonce, which is sent as base64 text; it is separate from the
    /// AES-GCM IV that Seal draws.
    /// </summary>
    public const int NonceBytes = 16;
    public const int RsaKeyBits = 2048;
    public const int AesKeyBytes = 32;
    public const int AesTagBytes = 16;
    private static readonly HashAlgorithmName OaepHash = HashAlgorithmName.SHA256;

    /// <summary>A fresh random salt.</summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltBytes);

    /// <summary>PBKDF2 over the UTF-8 bytes of the password, lengths as above.</summary>
    public static byte[] HashPassword(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, HashBytes);

    /// <summary>
    /// Checks a password against a stored salt+hash pair.
    ///
    /// Empty input never verifies: treating anything as matching an empty stored
    /// value would grant GM with a zero-length password.
    /// </summary>
    public static bool Verify(string password, string saltBase64, string hashBase64)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(saltBase64) || string.IsNullOrEmpty(hashBase64))
        {
            return false;
        }
        byte[] salt;
        byte[] hash;
        try
        {
            salt = Convert.FromBase64String(saltBase64);
            hash = Convert.FromBase64String(hashBase64);
        }
        catch (FormatException)
        {
            return false;
        }
        // A whitespace-only string passes the emptiness check above but decodes to zero bytes, so
        // the decoded lengths are checked as well.
        if (salt.Length == 0 || hash.Length == 0)
        {
            return false;
        }
        var attempt = HashPassword(password, salt);
        return attempt.Length == hash.Length && CryptographicOperations.FixedTimeEquals(attempt, hash);
    }

    /// <summary>A fresh 2048-bit RSA pair: private as PKCS8 base64, public as SPKI base64.</summary>
    public static (string privateKey, string publicKey) NewKeyPair()
    {
        using var rsa = RSA.Create(RsaKeyBits);
        return (
            Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Server side: the key that opens the sealed session key.</summary>
    public static RSA LoadPrivateKey(string privateKeyBase64)
    {
        // The caller owns the returned RSA and must dispose it, as Seal does with using.
        var rsa = RSA.Create(RsaKeyBits);
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        return rsa;
    }

    /// <summary>Client side: imports just the public half into a fresh RSA.</summary>
    public static RSA LoadPublicKey(string publicKeyBase64)
    {
        var rsa = RSA.Create(RsaKeyBits);
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        return rsa;
    }

    /// <summary>A fresh random nonce, delivered and carried as base64.</summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(NonceBytes));

    /// <summary>
    /// Server side: opens an envelope under *this* attempt's nonce. The server nonce
    /// is sealed inside the plaintext, so replaying any capture under a fresh nonce
    /// fails the nonce check. The session key and the plaintext bytes are zeroised.
    /// </summary>
    public static bool TryOpenEnvelope(RSA? privateKey, string expectedNonce, GmPassEnvelope envelope, out string? password)
    {
        password = null;
        if (privateKey == null || envelope == null)
        {
            return false;
        }

        byte[] sessionKey;
        try
        {
            // A key from another pair or an altered EncryptedKey makes OAEP decryption throw, and
            // that is reported as a failed open instead of an exception.
            sessionKey = privateKey.Decrypt(Convert.FromBase64String(envelope.EncryptedKey), RSAEncryptionPadding.OaepSHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentNullException)
        {
            // The exceptions OAEP and base64 use for "bytes do not parse";
            // everything else propagates.
            return false;
        }
        // Only a 32-byte AES-256 key is accepted; a wrapped key of any other size is refused
        // before AesGcm sees it.
        if (sessionKey.Length != AesKeyBytes)
        {
            return false;
        }
        byte[] combined;
        try
        {
            var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
            var tag = Convert.FromBase64String(envelope.Tag);
            var envelopeNonce = Convert.FromBase64String(envelope.Nonce);
            if (tag.Length != AesTagBytes)
            {
                return false;
            }
            // GCM plaintext is as long as its ciphertext, so combined is sized from it; an IV of
            // an unsupported length makes AesGcm throw ArgumentException, which is caught below.
            combined = new byte[ciphertext.Length];
            using (var aes = new AesGcm(sessionKey, AesTagBytes))
            {
                aes.Decrypt(envelopeNonce, ciphertext, tag, combined);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // AuthenticationTagMismatchException is a CryptographicException.
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sessionKey);
        }

        var decoded = Encoding.UTF8.GetString(combined);
        CryptographicOperations.ZeroMemory(combined);
        var newline = decoded.IndexOf('\n');
        // The plaintext must be nonce, newline, password, with both parts non-empty: a newline at
        // index 0 means there is no nonce, and one at the end means an empty password. IndexOf
        // finds the first newline, so a password may itself contain newlines.
        if (newline <= 0 || newline == decoded.Length - 1)
        {
            return false;
        }
        // The ordinal comparison of the sealed nonce with this attempt's nonce makes an envelope
        // from an earlier exchange fail once the server has issued a new nonce.
        if (!string.Equals(decoded[..newline], expectedNonce, StringComparison.Ordinal))
        {
            return false;
        }
        password = decoded[(newline + 1)..];
        return true;
    }

    /// <summary>
    /// Seals one password into a one-shot envelope (client side). A fresh AES-GCM
    /// key per call and the server nonce sealed in front of the password, so the
    /// envelope is valid only for one attempt.
    /// </summary>
    public static GmPassEnvelope Seal(string publicKeyBase64, string nonce, string password)
    {
        // The newline is the separator TryOpenEnvelope splits on; base64 text from Convert
        // contains no newline, so the first one always ends the nonce.
        var plaintext = Encoding.UTF8.GetBytes(nonce + "\n" + password);
        var sessionKey = RandomNumberGenerator.GetBytes(AesKeyBytes);
        // AesGcm.NonceByteSizes.MaxSize is 12 bytes, the only IV size AesGcm accepts, and a new IV
        // is drawn on every call.
        var iv = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesTagBytes];
        try
        {
            using (var aes = new AesGcm(sessionKey, AesTagBytes))
            {
                aes.Encrypt(iv, plaintext, ciphertext, tag);
            }
            using var rsa = LoadPublicKey(publicKeyBase64);
            var wrapped = rsa.Encrypt(sessionKey, RSAEncryptionPadding.OaepSHA256);
            return new GmPassEnvelope
            {
                EncryptedKey = Convert.ToBase64String(wrapped),
                Nonce = Convert.ToBase64String(iv),
                Ciphertext = Convert.ToBase64String(ciphertext),
                Tag = Convert.ToBase64String(tag),
            };
        }
        finally
        {
            // Zeroise the per-packet session key and the plaintext it sealed.
            CryptographicOperations.ZeroMemory(sessionKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}

/// <summary>Base64 fields of one sealed password.</summary>
public sealed class GmPassEnvelope
{
    public string EncryptedKey = "";
    public string Nonce = "";
    public string Ciphertext = "";
    public string Tag = "";
}
