using System.Security.Cryptography;
using System.Text;

namespace CylaRex.Services;

public static class SolutionVault
{
    // One keypair per device, kept in Preferences. Backups are sealed to a public key and only
    // the matching private key can open them.
    const string PrivateKeyPref = "solution_vault_private_key";
    const string KeyPrefix = "ARDSIM-KEY:";
    static readonly object _gate = new();

    static RSA GetOrCreatePrivateKey()
    {
        // The lock makes concurrent first calls create and save a single keypair instead of each
        // overwriting the other.
        lock (_gate)
        {
            var b64 = Microsoft.Maui.Storage.Preferences.Get(PrivateKeyPref, "");
            if (!string.IsNullOrEmpty(b64))
            {
                var restored = RSA.Create();
                // An unreadable stored key is discarded and replaced below. Backups sealed to the
                // old key then no longer open here.
                try { restored.ImportRSAPrivateKey(Convert.FromBase64String(b64), out _); return restored; }
                catch { restored.Dispose(); }
            }
            var rsa = RSA.Create(2048);
            Microsoft.Maui.Storage.Preferences.Set(PrivateKeyPref, Convert.ToBase64String(rsa.ExportRSAPrivateKey()));
            return rsa;
        }
    }

    public static string MyPublicKey()
    {
        // Each call returns a new RSA instance that the caller must dispose.
        using var rsa = GetOrCreatePrivateKey();
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Portable private-key backup, so sealed backups can be opened on another device.</summary>
    public static string ExportPrivateKeyText()
    {
        using var rsa = GetOrCreatePrivateKey();
        return KeyPrefix + Convert.ToBase64String(rsa.ExportRSAPrivateKey());
    }

    public static bool ImportPrivateKeyText(string text)
    {
        text = (text ?? "").Trim();
        if (text.StartsWith(KeyPrefix, StringComparison.Ordinal))
            text = text[KeyPrefix.Length..];
        try
        {
            using var imported = RSA.Create();
            // The key is parsed before it is saved, so malformed text returns false and leaves the
            // current key in place. The prefix is optional.
            imported.ImportRSAPrivateKey(Convert.FromBase64String(text), out _);
            lock (_gate)
                Microsoft.Maui.Storage.Preferences.Set(PrivateKeyPref, Convert.ToBase64String(imported.ExportRSAPrivateKey()));
            return true;
        }
        catch { return false; }
    }

    public sealed class Sealed
    {
        public int v { get; set; } = 1;
        public string k { get; set; } = "";   // AES key, wrapped with the recipient's public key
        public string iv { get; set; } = "";  // AES-CBC IV
        public string ct { get; set; } = "";  // ciphertext of the gzip-compressed JSON
        /// <summary>
        /// The 64 wrapped bytes are the 32-byte AES key followed by the 32-byte MAC key. Open
        /// relies on this split.
        /// </summary>
        public string mac { get; set; } = "";   // HMAC over iv+ct, keyed by the other half of wrapped
    }

    /// <summary>Encrypt-then-MAC with a fresh key per backup.</summary>
    /// <remarks>The JSON body is gzip'd before encryption (and gunzip'd after).</remarks>
    public static Sealed Seal(string json, string publicKeyB64)
    {
        var data = Gzip(Encoding.UTF8.GetBytes(json));
        var key = RandomNumberGenerator.GetBytes(32);
        var mac = RandomNumberGenerator.GetBytes(32);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        var ct = aes.EncryptCbc(data, aes.IV, PaddingMode.PKCS7);

        // The MAC covers iv+ct and is checked before decryption, so a tampered IV or ciphertext is
        // rejected without ever being decrypted.
        var tag = HMACSHA256.HashData(mac, Concat(aes.IV, ct));

        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);
        // Both keys travel in one OAEP block. 64 bytes fits within a 2048-bit key's OAEP-SHA256
        // limit of 190 bytes.
        var wrapped = rsa.Encrypt(Concat(key, mac), RSAEncryptionPadding.OaepSHA256);

        return new Sealed { k = Convert.ToBase64String(wrapped), iv = Convert.ToBase64String(aes.IV),
                            ct = Convert.ToBase64String(ct), mac = Convert.ToBase64String(tag) };
    }

    /// <summary>Returns null on ANY failure; callers treat a null as "could not decrypt".</summary>
    public static string? Open(Sealed s)
    {
        using var rsa = GetOrCreatePrivateKey();
        return Open(s, rsa);
    }

    internal static string? Open(Sealed s, RSA rsa)
    {
        try
        {
            var wrapped = Convert.FromBase64String(s.k);
            var material = rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            // A length other than 64 means the blob was not produced by Seal, so slicing it would
            // be meaningless.
            if (material.Length != 64) return null;
            var key = material[..32];
            var mac = material[32..];

            var iv = Convert.FromBase64String(s.iv);
            var ct = Convert.FromBase64String(s.ct);
            var tag = HMACSHA256.HashData(mac, Concat(iv, ct));
            if (!CryptographicOperations.FixedTimeEquals(tag, Convert.FromBase64String(s.mac)))
                return null;   // corrupt row or key mismatch

            using var aes = Aes.Create();
            aes.Key = key;
            // Gunzip throws on a payload that is not gzip. The catch below turns that into null.
            return Encoding.UTF8.GetString(Gunzip(aes.DecryptCbc(ct, iv, PaddingMode.PKCS7)));
        }
        catch { return null; }   // corrupt row, stale private key, or uncompressed payload
    }

    static byte[] Concat(byte[] a, byte[] b)
    {
        var o = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, o, 0, a.Length);
        Buffer.BlockCopy(b, 0, o, a.Length, b.Length);
        return o;
    }

    static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        // The gzip stream must be closed before ToArray so its footer is written, and leaveOpen
        // keeps output readable afterward.
        using (var gz = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data);
        return output.ToArray();
    }

    static byte[] Gunzip(byte[] data)
    {
        using var gz = new System.IO.Compression.GZipStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream();
        gz.CopyTo(output);
        return output.ToArray();
    }
}
