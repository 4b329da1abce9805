/*
 * Builds real RFC 3161 timestamp tokens in memory and checks that ZamanDamgasi.Dogrula accepts a
 * token over the expected hash. Each token is signed by a fresh self-signed certificate, valid for
 * one day either side of Zaman. Dogrula must refuse a token over another hash, a non-token, a
 * truncated token and a token with a flipped signature byte.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using alvatix;
using Xunit;

public class SozlesmeTests
{
    private static readonly DateTimeOffset Zaman = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>A real RFC 3161 token over <paramref name="ozet"/>, signed by a self-signed TSA certificate.</summary>
    private static byte[] Token(byte[] ozet)
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest("CN=Deneme TSA", anahtar, HashAlgorithmName.SHA256);
        // RFC 3161 requires a TSA certificate to carry the time-stamping extended key usage,
        // marked critical.
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, critical: true));
        using var sertifika = istek.CreateSelfSigned(Zaman.AddDays(-1), Zaman.AddDays(1));

        // The token info records ozet as the SHA-256 message imprint, with serial number 1 and
        // time Zaman, which the accepted case reads back.
        var bilgi = new Rfc3161TimestampTokenInfo(new Oid("1.2.3.4"), new Oid("2.16.840.1.101.3.4.2.1"),
            ozet, new byte[] { 1 }, Zaman);
        // The signed content type is TSTInfo, as RFC 3161 requires.
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), bilgi.Encode()));

        // signingCertificateV2: SEQUENCE { SEQUENCE OF ESSCertIDv2 { certHash (sha256) } }
        var w = new AsnWriter(AsnEncodingRules.DER);
        // ESSCertIDv2 leaves out its hash algorithm, because DER omits the SHA-256 default.
        using (w.PushSequence())
        using (w.PushSequence())
        using (w.PushSequence())
            w.WriteOctetString(SHA256.HashData(sertifika.RawData));
        var imzaci = new CmsSigner(sertifika) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") };
        imzaci.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", w.Encode()));
        cms.ComputeSignature(imzaci);
        return cms.Encode();
    }

    /// <summary>
    /// Dogrula takes the expected hash as lowercase hex; for example, bytes AB 01 become "ab01".
    /// </summary>
    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    [Fact]
    public void Dogrula_TokenOverTheBatchHash_IsAccepted()
    {
        var ozet = SHA256.HashData("onaylar"u8);
        var sonuc = ZamanDamgasi.Dogrula(Token(ozet), Hex(ozet));
        // Hata is passed as the failure message, so a refusal shows its reason.
        Assert.True(sonuc.Gecerli, sonuc.Hata);
        Assert.Equal(Zaman, sonuc.Zaman);
        Assert.Contains("Deneme TSA", sonuc.Tsa);
    }

    [Fact]
    public void Dogrula_TokenOverAnotherHash_IsRefused()
    {
        var token = Token(SHA256.HashData("baska"u8));
        var sonuc = ZamanDamgasi.Dogrula(token, Hex(SHA256.HashData("onaylar"u8)));
        Assert.False(sonuc.Gecerli);
        Assert.False(string.IsNullOrEmpty(sonuc.Hata));
    }

    [Theory]
    [InlineData("bozuk")]
    [InlineData("kesik")]
    [InlineData("imza")]
    public void Dogrula_MalformedToken_IsRefused(string bozulma)
    {
        var ozet = SHA256.HashData("onaylar"u8);
        var token = Token(ozet);
        // "kesik" keeps only the first half of the DER bytes, so the token cannot be fully
        // decoded.
        token = bozulma switch
        {
            "bozuk" => "not a token"u8.ToArray(),
            "kesik" => token[..(token.Length / 2)],
            _ => Imzayi(token),
        };
        Assert.False(ZamanDamgasi.Dogrula(token, Hex(ozet)).Gecerli);
    }

    /// <summary>Flips a byte near the end of the token, inside the signer's signature value.</summary>
    private static byte[] Imzayi(byte[] token)
    {
        var kopya = (byte[])token.Clone();
        kopya[^3] ^= 0x01;
        return kopya;
    }
}
