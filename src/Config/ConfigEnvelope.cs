using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alvatix.Config;

/// <summary>
/// Kasa dosyası zarfı.
///
/// Biçim:
///   [8 bayt SİHİRLİ] "IYBCFG" + \x01 + 0 (ayrılmış)
///   [4 bayt] başlık uzunluğu, LE int
///   [N bayt] başlık JSON
///   [12 bayt] nonce
///   [M bayt] gövde JSON — AES-256-GCM ile şifreli
///   [16 bayt] doğrulama etiketi
///
/// Başlıktaki "Sarim" alanı, gövdenin içerik anahtarını makineye bağlı
/// ProtectedData (LocalMachine) ile mühürlenmiş olarak taşır; dosya başka bir
/// makinede açılamaz.
/// </summary>
internal static class ConfigEnvelope
{
    /// <summary>
    /// The magic is also the first part of the AAD. Its version byte is therefore both checked on
    /// read and covered by the authentication tag.
    /// </summary>
    public static readonly byte[] Magic = "IYBCFG\u0001\0"u8.ToArray(); // 8 bayt: IYBCFG + \x01 + 0
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// 8 &lt;&lt; 20 = 8,388,608 bytes. Only the declared header length is checked against this
    /// limit.
    /// </summary>
    private const int MaxSize = 8 << 20; // 8 MB üst sınır — bozuk dosyanın belleği şişirmemesi için

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Unprotect authenticates the header bytes exactly as stored and never re-serializes them.
    /// Changing property order or formatting here affects only newly written files.
    /// </summary>
    private sealed class Header
    {
        public int Surum { get; set; } = 1;
        public string Alg { get; set; } = "AES-256-GCM";
        public string? Zaman { get; set; } = "";
        /// <summary>ProtectedData ile mühürlü içerik anahtarının base64'ü.</summary>
        public string Sarim { get; set; } = "";
    }

    /// <summary>
    /// Metni zarfa koyar: yeni bir içerik anahtarı ile AES-256-GCM şifreler, anahtarı
    /// ProtectedData (LocalMachine) ile mühürleyip başlığa yazar. <see cref="Unprotect"/>'un tersidir.
    /// </summary>
    public static byte[] Protect(string name, string content, byte[] entropy)
    {
        // A fresh 32-byte key is made on every call, and only its sealed form leaves this method.
        // The raw key is zeroed in finally even if sealing or encryption throws.
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var header = new Header
            {
                Zaman = DateTime.UtcNow.ToString("o"),
                Sarim = Convert.ToBase64String(ProtectedData.Protect(key, entropy, DataProtectionScope.LocalMachine)),
            };
            var headerJson = JsonSerializer.SerializeToUtf8Bytes(header, Json);
            var plain = Encoding.UTF8.GetBytes(content);
            // The nonce is never reused under the same key, because every call also creates a new
            // key.
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            // GCM adds no padding, so the ciphertext is exactly as long as the UTF-8 body. Empty
            // content gives an empty ciphertext.
            var cipher = new byte[plain.Length];
            var tag = new byte[TagSize];
            using (var aes = new AesGcm(key, TagSize))
                aes.Encrypt(nonce, plain, cipher, tag, Aad(headerJson, name));

            // For example, a 90-byte header and a 100-byte body give 8 + 4 + 90 + 12 + 100 + 16 =
            // 230 bytes.
            var blob = new byte[Magic.Length + 4 + headerJson.Length + NonceSize + cipher.Length + TagSize];
            var at = 0;
            Magic.CopyTo(blob, at); at += Magic.Length;
            BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(at, 4), headerJson.Length); at += 4;
            headerJson.CopyTo(blob, at); at += headerJson.Length;
            nonce.CopyTo(blob, at); at += NonceSize;
            cipher.CopyTo(blob, at); at += cipher.Length;
            tag.CopyTo(blob, at);
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Zarfı çözer ve gövdeyi UTF-8 metin olarak döndürür. Açılamıyorsa null
    /// döner ve sebebi <paramref name="problem"/> içine yazar.
    /// </summary>
    public static string? Unprotect(string name, byte[] blob, byte[] entropy, out string? problem)
    {
        problem = null;
        try
        {
            // 8 + 4 + 12 + 16 = 40 bytes is the smallest possible blob, with an empty header and
            // body. Anything shorter is reported with the magic-number message too.
            if (blob.Length < Magic.Length + 4 + NonceSize + TagSize
                || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                problem = "Dosya tanınmıyor (sihirli sayı uyuşmuyor).";
                return null;
            }
            // If the length runs past the end of the blob, AsSpan throws. The outer catch then
            // returns that exception's message.
            int headerLen = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(Magic.Length, 4));
            if (headerLen <= 0 || headerLen > MaxSize)
            {
                problem = "Başlık uzunluğu geçersiz.";
                return null;
            }

            int headerStart = Magic.Length + 4;
            // These raw bytes, not the parsed Header, are what must go into the AAD.
            var headerJson = blob.AsSpan(headerStart, headerLen).ToArray();
            headerStart += headerLen;

            var header = JsonSerializer.Deserialize<Header>(headerJson, Json);
            if (header is null || string.IsNullOrEmpty(header.Sarim))
            {
                problem = "Başlık çözümlenemedi.";
                return null;
            }

            // Everything after the header is nonce, ciphertext and tag. The ciphertext length is
            // never stored; it is derived from what remains.
            int payloadLen = blob.Length - headerStart; // nonce + şifreli + etiket
            if (payloadLen < NonceSize + TagSize) // en az nonce + etiket
            {
                problem = "Dosya kesik.";
                return null;
            }

            var nonce = blob.AsSpan(headerStart, NonceSize);
            var cipher = blob.AsSpan(headerStart + NonceSize, payloadLen - NonceSize - TagSize);
            var tag = blob.AsSpan(blob.Length - TagSize, TagSize);

            byte[] key, plain;
            try
            {
                // A FormatException from bad base64 and a DPAPI failure both end up in the catch
                // below.
                key = ProtectedData.Unprotect(
                    Convert.FromBase64String(header.Sarim), entropy, DataProtectionScope.LocalMachine);
            }
            catch (Exception ex)
            {
                problem = $"İçerik anahtarı çözülemedi — dosya bu makineye ait değil ya da başlık değiştirilmiş. ({ex.GetType().Name})";
                return null;
            }

            plain = new byte[cipher.Length];
            try
            {
                try
                {
                    using var aes = new AesGcm(key, TagSize);
                    aes.Decrypt(nonce, cipher, tag, plain, Aad(headerJson, name));
                }
                catch (CryptographicException)
                {
                    problem = "Doğrulama etiketi tutmuyor — içerik kurcalanmış.";
                    return null;
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            problem = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Doğrulanan ek veri: sihirli sayı, başlık JSON ve küçük harfli dosya adı.
    /// Başlık ya da ad değişirse doğrulama etiketi tutmaz.
    /// </summary>
    private static byte[] Aad(byte[] headerJson, string name)
    {
        // ToLowerInvariant keeps the AAD the same under any culture, such as Turkish
        // dotted/dotless I. A file only opens under a name equal to the Protect name, ignoring
        // case.
        var entry = Encoding.UTF8.GetBytes(name.ToLowerInvariant());
        var aad = new byte[Magic.Length + headerJson.Length + entry.Length];
        Magic.CopyTo(aad, 0);
        headerJson.CopyTo(aad, Magic.Length);
        entry.CopyTo(aad, Magic.Length + headerJson.Length);
        return aad;
    }
}
