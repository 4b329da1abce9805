/*
 * Checks an RFC 3161 timestamp token against an expected SHA-256 digest given as hex. Dogrula runs
 * the checks in order and stops at the first one that fails: the input, the decoding, the hashed
 * digest and then the signature. Each failure becomes a Sonuc with Gecerli false and a reason in
 * Hata, built by Hatali. Only a token that passes every check yields the stamped time and the
 * signer's subject.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace alvatix;

/// <summary>
/// Sunucudan gelen RFC 3161 zaman damgası token'ını (CMS SignedData, TSTInfo) doğrular:
/// token çözülebilmeli, damgalanan özet (MessageImprint) beklenen sha256 olmalı ve imza,
/// token içindeki zaman damgası yetkilisi (TSA) sertifikasıyla doğrulanmalıdır.
/// </summary>
public static class ZamanDamgasi
{
    /// <summary>
    /// On success Gecerli is true and Zaman and Tsa are set. A failure from Hatali carries only
    /// Hata.
    /// </summary>
    public sealed class Sonuc
    {
        public bool Gecerli { get; init; }
        public string? Hata { get; init; }
        /// <summary>TSA'nın damgaladığı zaman (genTime).</summary>
        public DateTimeOffset? Zaman { get; init; }
        /// <summary>Token'ı imzalayan TSA sertifikasının adı.</summary>
        public string? Tsa { get; init; }
    }

    /// <summary>
    /// This is compared with the hash algorithm identifier in the token's TSTInfo, so a token
    /// stamping any other digest is refused.
    /// </summary>
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    /// <summary>Token'ın <paramref name="sha256Hex"/> özetini damgaladığını doğrular.</summary>
    public static Sonuc Dogrula(byte[] token, string sha256Hex)
    {
        if (token is null || token.Length == 0)
            return Hatali("Zaman damgası boş");

        byte[] beklenen;
        // A null digest becomes an empty array and then fails the length check below. Odd-length
        // or non-hex text throws FormatException. For example, 64 hex characters decode to 32
        // bytes.
        try { beklenen = Convert.FromHexString(sha256Hex ?? ""); }
        catch (FormatException) { return Hatali("Beklenen özet onaltılık değil"); }
        if (beklenen.Length != SHA256.HashSizeInBytes)
            return Hatali("Beklenen özet sha256 değil");

        try
        {
            if (!Rfc3161TimestampToken.TryDecode(token, out var damga, out var okunan) || damga is null)
                return Hatali("Zaman damgası çözülemedi (RFC 3161 token değil)");
            // TryDecode reports how many bytes it consumed. If any bytes follow the token, it is
            // refused instead of being silently ignored.
            if (okunan != token.Length)
                return Hatali("Zaman damgasının sonunda fazladan veri var");

            var bilgi = damga.TokenInfo;
            if (bilgi.HashAlgorithmId.Value != Sha256Oid)
                return Hatali("Zaman damgası sha256 özeti taşımıyor: " + bilgi.HashAlgorithmId.Value);
            // The digest inside the token must equal the expected bytes exactly. A token for other
            // content fails here, before any signature work.
            if (!bilgi.GetMessageHash().Span.SequenceEqual(beklenen))
                return Hatali("Zaman damgası başka bir içeriğin özetini taşıyor");

            // The signer certificate that the verifier picks out comes back in imzaci. Its Subject
            // becomes Tsa, or null if none was returned.
            if (!damga.VerifySignatureForHash(beklenen, HashAlgorithmName.SHA256, out var imzaci))
                return Hatali("Zaman damgasının imzası doğrulanamadı");

            return new Sonuc
            {
                Gecerli = true,
                Zaman = bilgi.Timestamp,
                Tsa = imzaci?.Subject,
            };
        }
        catch (CryptographicException ex)
        {
            // Only CryptographicException is turned into a failed result. Any other exception
            // leaves Dogrula.
            return Hatali("Zaman damgası çözülemedi: " + ex.Message);
        }
    }

    private static Sonuc Hatali(string hata) => new() { Gecerli = false, Hata = hata };
}
